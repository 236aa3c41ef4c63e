namespace TaskBoard.Models {
    public enum TaskStatus { Todo, InProgress, Done, Stuck }
}
