/*
 * Plain data shapes for briefings: segments of spoken text, a task-count summary with per-project
 * rows, and a task operation the model pulls out of a chat.
 */
namespace TaskBoard.Models;

/// <summary>讲解中的一段：overview、project、reminder、action。</summary>
public sealed class BriefingSegment
{
    /// <summary>
    /// One of overview, project, reminder or action, as BriefingService fills it.
    /// </summary>
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class TaskScopeSummary
{
    public int Total { get; set; }
    public int Active { get; set; }
    public int Done { get; set; }
    public int HighPriority { get; set; }
    public int Stalled { get; set; }
    /// <summary>最需要关注的项目排在最前。</summary>
    public List<ProjectSummary> Projects { get; set; } = [];
}

public sealed class ProjectSummary
{
    public string Name { get; set; } = "";
    public int Total { get; set; }
    public int Done { get; set; }
    /// <summary>完成率（百分比）。</summary>
    public double DoneRate { get; set; }
    public int Progress { get; set; }
    public int Pending { get; set; }
    public int Stalled { get; set; }
    /// <summary>
    /// Zero, with an empty SuggestedTaskName, when every task in the project is done.
    /// </summary>
    public int SuggestedTaskId { get; set; }
    public string SuggestedTaskName { get; set; } = "";
}

/// <summary>模型从对话中提取的任务操作。</summary>
public sealed class ExtractedAction
{
    public string Action { get; set; } = "";
    public string TaskName { get; set; } = "";
    public string Value { get; set; } = "";
}
