/*
 * Keeps all task boards, archived tasks and diary entries in one JSON file with no cache. Every
 * read loads the whole file, and every write goes through Change, which loads, mutates and saves
 * it. Separate instances on one path therefore see each other's completed writes. Tasks are
 * located by Id across all date boards. A status change stamps times and bumps a revision, and
 * CheckIn copies both. Saving writes a temporary file and then moves it over the target.
 */
using System.Globalization;
using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

internal static class TaskServiceHelper
{
    public static TaskDataService CreateDataService() =>
        new(TaskService.ResolveDataPath());
}

/// <summary>taskboard.json 的全部内容：按日期分组的任务看板、已归档任务与日记。</summary>
public sealed class TaskBoardData
{
    /// <summary>
    /// Keys are date strings, and each list holds the tasks shown on that date.
    /// </summary>
    public Dictionary<string, List<TaskItem>> Boards { get; set; } = [];
    public List<TaskItem> ArchivedTasks { get; set; } = [];
    public List<DiaryEntry> Diaries { get; set; } = [];
}

/// <summary>
/// 任务与日记的本地 JSON 存储。每次调用都重新读取文件，
/// 因为 TaskService、DiaryService 各持一个实例写同一个文件。
/// </summary>
public sealed class TaskDataService
{
    private const string InProgress = "🔄进行中";
    private const string Done = "🟢已完成";
    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;

    public TaskDataService(string path) => _path = path;

    /// <summary>
    /// A missing file, or JSON that is literally null, yields an empty TaskBoardData.
    /// </summary>
    public TaskBoardData Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<TaskBoardData>(File.ReadAllText(_path), Json) ?? new()
            : new();

    private void Save(TaskBoardData data)
    {
        // GetFullPath makes a bare file name resolve to the current directory instead of an empty
        // directory string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        // The data is written to a sibling .tmp file and then moved over the target, so a failed
        // write leaves the previous file in place.
        File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
        File.Move(temp, _path, true);
    }

    /// <summary>
    /// Every mutation works on a fresh load. A change that exits early still saves the data back
    /// unchanged.
    /// </summary>
    private void Change(Action<TaskBoardData> change)
    {
        var data = Load();
        change(data);
        Save(data);
    }

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public string GetToday() => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keys in yyyy-MM-dd form sort chronologically.
    /// </summary>
    public List<string> GetDates() => Load().Boards.Keys.Order().ToList();

    /// <summary>
    /// The list comes from a fresh load, so changes to it are not persisted.
    /// </summary>
    public List<TaskItem> GetTasks(string date) =>
        Load().Boards.TryGetValue(date, out var tasks) ? tasks : [];

    public List<TaskItem> GetArchivedTasks() => Load().ArchivedTasks;

    public void AddTask(TaskItem task) => Change(data =>
    {
        // The new Id is the largest Id across all boards and the archive, plus one. An empty store
        // gives 1; ids 3 and 7 on boards plus archived 9 give 10.
        task.Id = data.Boards.Values.SelectMany(tasks => tasks).Concat(data.ArchivedTasks)
            .Select(item => item.Id).DefaultIfEmpty(0).Max() + 1;
        if (string.IsNullOrWhiteSpace(task.CurrentDate)) task.CurrentDate = GetToday();
        if (string.IsNullOrWhiteSpace(task.CreatedAt)) task.CreatedAt = Now();
        // Must come after CurrentDate is defaulted, so that OriginalDate falls back to today as
        // well.
        if (string.IsNullOrWhiteSpace(task.OriginalDate)) task.OriginalDate = task.CurrentDate;
        Board(data, task.CurrentDate).Add(task);
    });

    public void UpdateTask(TaskItem task) => Change(data =>
    {
        var (board, current) = Find(data, task.Id);
        if (current is null) return;
        // Compares against the stored copy. A differing status is stamped onto the incoming
        // object, which then replaces the stored one.
        if (current.Status != task.Status) StampStatus(task, task.Status);
        if (string.IsNullOrWhiteSpace(task.CurrentDate)) task.CurrentDate = current.CurrentDate;
        // Removing and re-adding moves the task to a new date's board when CurrentDate changed. A
        // board left empty stays as a key.
        board!.Remove(current);
        Board(data, task.CurrentDate).Add(task);
    });

    public void SetStatus(int taskId, string status) => Edit(taskId, task =>
    {
        if (task.Status != status) StampStatus(task, status);
    });

    public void SetPriority(int taskId, string priority) => Edit(taskId, task => task.Priority = priority);

    public void SetTaskPreviousStep(int taskId, string previousStep) => Edit(taskId, task => task.PreviousStep = previousStep);

    /// <summary>
    /// Copying StatusChangedAt and StatusRevision records which status change had been seen at
    /// check-in.
    /// </summary>
    public void CheckIn(int taskId) => Edit(taskId, task =>
    {
        task.LastCheckinAt = Now();
        task.LastCheckinStatusAt = task.StatusChangedAt;
        task.LastCheckinStatusRevision = task.StatusRevision;
    });

    /// <summary>
    /// Only tasks on a board are archived. An id already in the archive, or an unknown id, changes
    /// nothing.
    /// </summary>
    public void ArchiveTask(int taskId) => Change(data =>
    {
        var (board, task) = Find(data, taskId);
        if (task is null) return;
        board!.Remove(task);
        task.ArchivedAt = Now();
        data.ArchivedTasks.Add(task);
    });

    public void RestoreTask(int taskId) => Change(data =>
    {
        var task = data.ArchivedTasks.FirstOrDefault(item => item.Id == taskId);
        if (task is null) return;
        data.ArchivedTasks.Remove(task);
        task.ArchivedAt = "";
        // The task returns to its CurrentDate board, or to today's board when that date is blank.
        Board(data, string.IsNullOrWhiteSpace(task.CurrentDate) ? GetToday() : task.CurrentDate).Add(task);
    });

    public void DeleteArchivedTask(int taskId) =>
        Change(data => data.ArchivedTasks.RemoveAll(task => task.Id == taskId));

    public void DeleteTask(int taskId) => Change(data =>
    {
        var (board, task) = Find(data, taskId);
        if (task is not null) board!.Remove(task);
    });

    public DiaryEntry? GetDiary(string date) => GetDiariesForDate(date).FirstOrDefault();

    public List<DiaryEntry> GetDiariesForDate(string date) =>
        Load().Diaries.Where(entry => entry.Date == date).OrderBy(entry => entry.CreatedAt).ToList();

    public List<DiaryEntry> GetDiariesInRange(string from, string to) =>
        Load().Diaries
            .Where(entry => string.CompareOrdinal(entry.Date, from) >= 0 && string.CompareOrdinal(entry.Date, to) <= 0)
            .OrderBy(entry => entry.Date).ThenBy(entry => entry.CreatedAt)
            .ToList();

    public List<DiaryEntry> GetRecentDiaries(int count) =>
        Load().Diaries.OrderByDescending(entry => entry.Date).ThenByDescending(entry => entry.UpdatedAt).Take(count).ToList();

    public void UpsertDiary(DiaryEntry entry) => Change(data =>
    {
        // A new id is 32 hex digits with no hyphens.
        if (string.IsNullOrWhiteSpace(entry.EntryId)) entry.EntryId = Guid.NewGuid().ToString("N");
        // Remove-then-add means an updated entry moves to the end of the stored list.
        data.Diaries.RemoveAll(item => item.EntryId == entry.EntryId);
        data.Diaries.Add(entry);
    });

    public void DeleteDiary(string entryId) =>
        Change(data => data.Diaries.RemoveAll(entry => entry.EntryId == entryId));

    private void Edit(int taskId, Action<TaskItem> edit) => Change(data =>
    {
        var (_, task) = Find(data, taskId);
        if (task is not null) edit(task);
    });

    /// <summary>
    /// Returns the first match in dictionary order, or two nulls when the id is absent or only
    /// archived.
    /// </summary>
    private static (List<TaskItem>? Board, TaskItem? Task) Find(TaskBoardData data, int taskId)
    {
        foreach (var board in data.Boards.Values)
        {
            var task = board.FirstOrDefault(item => item.Id == taskId);
            if (task is not null) return (board, task);
        }
        return (null, null);
    }

    private static List<TaskItem> Board(TaskBoardData data, string date)
    {
        // Creates and registers an empty list for a new date, so callers can always add to the
        // result.
        if (!data.Boards.TryGetValue(date, out var board)) data.Boards[date] = board = [];
        return board;
    }

    private static void StampStatus(TaskItem task, string status)
    {
        var now = Now();
        task.Status = status;
        task.StatusChangedAt = now;
        // The revision rises on every change, so leaving a status and coming back still yields a
        // new revision.
        task.StatusRevision++;
        // StartedAt and CompletedAt are overwritten each time a task enters those statuses, and
        // leaving a status does not clear them.
        if (status == InProgress) task.StartedAt = now;
        if (status == Done) task.CompletedAt = now;
    }
}
