/*
 * Gives the window layer one entry point to the task store. It builds a single TaskDataService
 * from a data path chosen once when the instance is created, and passes most reads and writes
 * straight through to it. On the way in, it turns a task's Date, StatusEnum and PriorityClass into
 * the string forms the store keeps. On the way out, it turns archived tasks into ArchivedTask
 * records with a typed status and timestamp. Search combines archived and active tasks into one
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TaskBoard.Models;
using TaskStatus = TaskBoard.Models.TaskStatus;

namespace TaskBoard.Services;

/// <summary>
/// 业务服务层 — 统一封装 TaskDataService，向 WPF 窗体提供显式 CRUD API。
/// </summary>
public sealed class TaskService
{
    /// <summary>
    /// The field is readonly, but the list itself can still be changed, and every instance shares
    /// it.
    /// </summary>
    public static readonly List<string> DefaultProjects = new() { "个人提升", "学校", "合作项目", "生活" };
    /// <summary>
    /// This runs once per TaskService instance, so later changes to the environment variable or to
    /// file existence do not move an existing instance to another file.
    /// </summary>
    private readonly TaskDataService _service = new(ResolveDataPath());

    /// <summary>
    /// A non-blank TASKBOARD_DATA_FILE wins. Otherwise the fixed absolute path is used only if that
    /// file already exists. Otherwise the path falls back to TaskBoard\taskboard.json under the
    /// user's roaming AppData folder.
    /// </summary>
    internal static string ResolveDataPath()
    {
        var overridePath = Environment.GetEnvironmentVariable("TASKBOARD_DATA_FILE");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        const string fixedPath = @"D:\拾光记忆\taskboard.json";
        if (File.Exists(fixedPath))
        {
            return fixedPath;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TaskBoard",
            "taskboard.json");
    }

    /// <summary>
    /// The invariant culture keeps the key in the four-digit-year, two-digit-month, two-digit-day
    /// shape whatever the machine locale is.
    /// </summary>
    public List<TaskItem> GetTasksByDate(DateTime date) =>
        _service.GetTasks(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// This reloads the store on every call and flattens every board's list into one list.
    /// </summary>
    public List<TaskItem> GetAllActiveTasks() =>
        _service.Load().Boards.Values.SelectMany(tasks => tasks).ToList();

    public List<TaskItem> GetArchivedTaskItems() =>
        _service.GetArchivedTasks();

    public List<ArchivedTask> GetArchivedTasks() =>
        _service.GetArchivedTasks()
            .Select(t => new ArchivedTask
            {
                Id = t.Id,
                Name = t.Name,
                Project = t.Project,
                Priority = t.Priority,
                Status = ParseStatus(t.Status),
                PreviousStep = t.PreviousStep,
                NextStep = t.NextStep,
                ArchivedAt = ParseDateTime(t.ArchivedAt)
            })
            .OrderByDescending(t => t.ArchivedAt)
            .ToList();

    public void RestoreArchivedTask(int taskId) => _service.RestoreTask(taskId);
    public void DeleteArchivedTask(int taskId) => _service.DeleteArchivedTask(taskId);

    /// <summary>
    /// Archived tasks are placed ahead of active ones. DistinctBy keeps the first task seen for
    /// each Id, so a task present in both lists comes back as its archived copy. Null PreviousStep,
    /// NextStep or Project fields count as no match.
    /// </summary>
    public List<TaskItem> SearchTasks(string keyword)
    {
        return _service.GetArchivedTasks()
            .Concat(_service.Load().Boards.Values.SelectMany(t => t))
            .Where(t => t.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                       (t.PreviousStep?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (t.NextStep?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                       (t.Project?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false))
            .DistinctBy(t => t.Id)
            .ToList();
    }

    /// <summary>
    /// This always reads from AppData, whatever ResolveDataPath chose. A missing file gives an
    /// empty string.
    /// </summary>
    public string GetLongTermMemory()
    {
        var memPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TaskBoard", "memory.txt");
        return File.Exists(memPath) ? File.ReadAllText(memPath) : "";
    }

    /// <summary>
    /// The caller's object is changed in place. Its string Status and Priority are overwritten from
    /// StatusEnum and PriorityClass, and CurrentDate from Date, before the store sees it.
    /// </summary>
    public void AddTask(TaskItem task)
    {
        task.CurrentDate = task.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        task.Status = ToStringStatus(task.StatusEnum);
        task.Priority = ToStringPriority(task.PriorityClass);
        _service.AddTask(task);
    }

    public void UpdateTask(TaskItem task)
    {
        task.CurrentDate = task.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        task.Status = ToStringStatus(task.StatusEnum);
        task.Priority = ToStringPriority(task.PriorityClass);
        _service.UpdateTask(task);
    }

    public void SetTaskPreviousStep(int taskId, string previousStep) =>
        _service.SetTaskPreviousStep(taskId, previousStep);

    public void DeleteTask(int taskId) => _service.DeleteTask(taskId);
    public void ArchiveTask(int taskId) => _service.ArchiveTask(taskId);
    public void CheckIn(int taskId) => _service.CheckIn(taskId);

    private static TaskStatus ParseStatus(string status) => status switch
    {
        "\u23f3\u5f85\u5f00\u59cb" => TaskStatus.Todo,
        "\U0001f504\u8fdb\u884c\u4e2d" => TaskStatus.InProgress,
        "\U0001f7e2\u5df2\u5b8c\u6210" => TaskStatus.Done,
        "\U0001f534\u5df2\u505c\u6ede" => TaskStatus.Stuck,
        _ => TaskStatus.Todo
    };

    private static string ToStringStatus(TaskStatus status) => status switch
    {
        TaskStatus.Todo => "\u23f3\u5f85\u5f00\u59cb",
        TaskStatus.InProgress => "\U0001f504\u8fdb\u884c\u4e2d",
        TaskStatus.Done => "\U0001f7e2\u5df2\u5b8c\u6210",
        TaskStatus.Stuck => "\U0001f534\u5df2\u505c\u6ede",
        _ => "\u23f3\u5f85\u5f00\u59cb"
    };

    /// <summary>
    /// Matching ignores case, so "p2" gives the same result as "P2". Null or any other value falls
    /// back to the P1 form.
    /// </summary>
    private static string ToStringPriority(string? priority) => priority?.ToUpperInvariant() switch
    {
        "P0" => "\U0001f534P0",
        "P1" => "\U0001f7e0P1",
        "P2" => "\U0001f7e1P2",
        "P3" => "\u26aaP3",
        _ => "\U0001f7e0P1"
    };

    /// <summary>
    /// This uses the invariant culture, and a failed parse becomes DateTime.MinValue rather than
    /// throwing.
    /// </summary>
    private static DateTime ParseDateTime(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : DateTime.MinValue;
}

/// <summary>
/// A flat read model of an archived task, with Status as an enum and ArchivedAt as a DateTime.
/// </summary>
public class ArchivedTask
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Project { get; set; } = "";
    public string Priority { get; set; } = "";
    public TaskStatus Status { get; set; }
    public DateTime ArchivedAt { get; set; }
    public string PreviousStep { get; set; } = "";
    public string NextStep { get; set; } = "";
}
