/*
 * Turns a short free-text command into a TaskActionPlan and, in a separate call, applies that plan
 * to a TaskDataService. TryCreatePlan first tries to read a new-task request. Otherwise it needs a
 * task id in the text and picks exactly one action by a fixed order of checks. Execute then
 * dispatches on the plan's Action string. Field edits go through Update, which copies the stored
 * task, changes the copy and saves it. Because planning and execution are split, a plan's
 * Description can be shown before it runs, and archive and delete plans carry IsDangerous.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TaskBoard.Models;

namespace TaskBoard.Services;

public sealed class TaskToolService
{
    private readonly TaskDataService _data;

    /// <summary>
    /// The data service is passed in here, not built by this class.
    /// </summary>
    public TaskToolService(TaskDataService data)
    {
        _data = data;
    }

    /// <summary>
    /// When this returns false, plan holds the empty TaskActionPlan left by TryCreateAddPlan.
    /// </summary>
    public bool TryCreatePlan(string text, out TaskActionPlan plan)
    {
        if (TryCreateAddPlan(text, out plan))
        {
            return true;
        }

        // This accepts "id", "ID" or "任务", optionally followed by "#", then digits, or a bare "#"
        // with digits; only the first match is used. For example, "任务 #12" fills group 1 with
        // "12", and "#7" fills group 2 with "7".
        var idMatch = Regex.Match(text, @"(?:id|ID|任务)\s*#?(\d+)|#(\d+)");
        if (!idMatch.Success)
        {
            return false;
        }

        // A digit run too large for int, such as eleven nines, fails to parse, and the method
        // returns false.
        if (!int.TryParse(idMatch.Groups[1].Success ? idMatch.Groups[1].Value : idMatch.Groups[2].Value, out var taskId))
        {
            return false;
        }
        // A status word is only taken as a status change when the text has no labelled field and
        // no archive or delete word. TryReadStatus matches "完成" anywhere, so "任务3 下一步：完成报告" would
        // otherwise become a status change instead of a next-step edit.
        if (!TryReadField(text, "项目|下一步|上一步|备注", out _) && !text.Contains("归档") && !text.Contains("删除") && TryReadStatus(text, out var status))
        {
            plan = new TaskActionPlan { Action = "status", TaskId = taskId, Value = status, Description = $"将任务 {taskId} 状态改为 {status}" };
            return true;
        }
        // P0 to P3 is matched anywhere in the text and checked before project. So "任务3 项目改为P1组"
        // yields a priority plan, not a project plan.
        if (TryReadPriority(text, out var priority))
        {
            plan = new TaskActionPlan { Action = "priority", TaskId = taskId, Value = priority, Description = $"将任务 {taskId} 优先级改为 {priority}" };
            return true;
        }
        if (TryReadField(text, "项目", out var project))
        {
            plan = new TaskActionPlan { Action = "project", TaskId = taskId, Project = project, Description = $"将任务 {taskId} 项目改为 {project}" };
            return true;
        }
        // Any substring shaped like yyyy-MM-dd anywhere in the text wins over next-step and
        // previous-step edits.
        if (TryReadDate(text, out var date))
        {
            plan = new TaskActionPlan { Action = "date", TaskId = taskId, Date = date, Description = $"将任务 {taskId} 日期改为 {date}" };
            return true;
        }
        if (TryReadField(text, "下一步", out var next))
        {
            plan = new TaskActionPlan { Action = "nextStep", TaskId = taskId, NextStep = next, Description = $"将任务 {taskId} 下一步改为 {next}" };
            return true;
        }
        if (TryReadField(text, "上一步|备注", out var previousStep))
        {
            plan = new TaskActionPlan { Action = "previousStep", TaskId = taskId, PreviousStep = previousStep, Description = $"将任务 {taskId} 上一步改为 {previousStep}" };
            return true;
        }
        // Check-in comes after all field edits. Archive is checked before delete, so text
        // containing both words gives an archive plan.
        if (text.Contains("打卡") || text.Contains("阅知"))
        {
            plan = new TaskActionPlan { Action = "checkin", TaskId = taskId, Description = $"确认/打卡任务 {taskId}" };
            return true;
        }
        if (text.Contains("归档"))
        {
            plan = new TaskActionPlan { Action = "archive", TaskId = taskId, Description = $"归档任务 {taskId}", IsDangerous = true };
            return true;
        }
        if (text.Contains("删除"))
        {
            plan = new TaskActionPlan { Action = "delete", TaskId = taskId, Description = $"删除任务 {taskId}", IsDangerous = true };
            return true;
        }
        return false;
    }

    /// <summary>
    /// Status and priority read plan.Value. Project prefers plan.Project and falls back to Value.
    /// TryCreatePlan never builds a "name" plan; that action runs only when a caller supplies one.
    /// </summary>
    public void Execute(TaskActionPlan plan)
    {
        switch (plan.Action)
        {
            case "create":
                // CreatedAt and CurrentDate both take the plan's date string.
                _data.AddTask(new TaskItem
                {
                    Name = plan.Name!,
                    Project = plan.Project,
                    Priority = plan.Priority,
                    Status = plan.Status,
                    PreviousStep = plan.PreviousStep,
                    NextStep = plan.NextStep,
                    CurrentDate = plan.Date,
                    CreatedAt = plan.Date
                });
                break;
            case "status":
                _data.SetStatus(plan.TaskId, plan.Value!);
                break;
            case "priority":
                _data.SetPriority(plan.TaskId, plan.Value!);
                break;
            case "project":
                Update(plan.TaskId, task => task.Project = plan.Project ?? plan.Value!);
                break;
            case "name":
                LogService.Info($"[TaskToolService] 执行重命名操作：TaskId={plan.TaskId}, NewName='{plan.Value}'");
                Update(plan.TaskId, task => task.Name = plan.Value!);
                break;
            case "date":
                Update(plan.TaskId, task => task.CurrentDate = plan.Date!);
                break;
            case "previousStep":
                LogService.Info($"[TaskToolService] 执行上一步操作：TaskId={plan.TaskId}, PreviousStep='{plan.PreviousStep}'");
                Update(plan.TaskId, task => task.PreviousStep = plan.PreviousStep!);
                break;
            case "nextStep":
                LogService.Info($"[TaskToolService] 执行下一步操作：TaskId={plan.TaskId}, NextStep='{plan.NextStep}'");
                Update(plan.TaskId, task => task.NextStep = plan.NextStep!);
                break;
            case "checkin":
                _data.CheckIn(plan.TaskId);
                break;
            case "archive":
                _data.ArchiveTask(plan.TaskId);
                break;
            case "delete":
                _data.DeleteTask(plan.TaskId);
                break;
            default:
                // Any Action outside the cases above throws, so nothing is written.
                throw new InvalidOperationException("未知任务操作。");
        }
    }

    /// <summary>
    /// This scans every date's tasks in order and takes the first with a matching id, throwing if
    /// none is found.
    /// </summary>
    private void Update(int id, Action<TaskItem> mutate)
    {
        var current = _data.GetDates().SelectMany(date => _data.GetTasks(date))
            .FirstOrDefault(task => task.Id == id) ?? throw new InvalidOperationException("任务不存在。");

        // The change is applied to a new copy, not to the object the store returned. Any TaskItem
        // property not listed here keeps its default in the copy.
        var updated = new TaskItem
        {
            Id = current.Id,
            Name = current.Name,
            Project = current.Project,
            Priority = current.Priority,
            Status = current.Status,
            PreviousStep = current.PreviousStep,
            NextStep = current.NextStep,
            CreatedAt = current.CreatedAt,
            OriginalDate = current.OriginalDate,
            CurrentDate = current.CurrentDate,
            TaskTime = current.TaskTime,
            CarryoverHistory = current.CarryoverHistory,
            CompletedAt = current.CompletedAt,
            StatusChangedAt = current.StatusChangedAt,
            StartedAt = current.StartedAt,
            StatusRevision = current.StatusRevision,
            LastCheckinAt = current.LastCheckinAt,
            LastCheckinStatusAt = current.LastCheckinStatusAt,
            LastCheckinStatusRevision = current.LastCheckinStatusRevision,
            DueDate = current.DueDate,
            DailyPriority = current.DailyPriority,
            DailyPriorityDate = current.DailyPriorityDate,
            IsDailyRecurring = current.IsDailyRecurring,
            DailyRecurrenceSeriesId = current.DailyRecurrenceSeriesId
        };
        mutate(updated);
        _data.UpdateTask(updated);
    }

    /// <summary>
    /// For example, "新建任务：写周报，项目：学校" yields the name "写周报" and the project "学校".
    /// </summary>
    private bool TryCreateAddPlan(string text, out TaskActionPlan plan)
    {
        plan = new TaskActionPlan();
        if (!text.Contains("新建") && !text.Contains("添加"))
        {
            return false;
        }

        // The name runs from just after the keyword, skipping an optional "一个", "任务" and colons or
        // spaces, up to the first comma or semicolon. If the keyword appears but no name follows,
        // this returns false, and TryCreatePlan goes on to the id path.
        var name = Regex.Match(text, @"(?:新建|添加)(?:一个)?(?:任务)?[：: ]*(?<v>[^，,；;]+)").Groups["v"].Value.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        TryReadField(text, "项目", out var project);
        TryReadPriority(text, out var priority);
        TryReadStatus(text, out var status);
        TryReadDate(text, out var date);
        TryReadField(text, "上一步", out var previousStep);
        // A failed TryReadField leaves an empty string, so "备注" is used only when no "上一步" value
        // was found.
        if (string.IsNullOrWhiteSpace(previousStep))
        {
            TryReadField(text, "备注", out previousStep);
        }
        TryReadField(text, "下一步", out var next);

        // Missing fields get fixed defaults, and the date defaults to the store's today value.
        // NextStep has no default and may stay empty.
        project = string.IsNullOrWhiteSpace(project) ? "个人" : project;
        priority = string.IsNullOrWhiteSpace(priority) ? "🟠P1" : priority;
        status = string.IsNullOrWhiteSpace(status) ? "⏳待开始" : status;
        date = string.IsNullOrWhiteSpace(date) ? _data.GetToday() : date;
        plan = new TaskActionPlan
        {
            Action = "create",
            Name = name,
            Project = project,
            Priority = priority,
            Status = status,
            Date = date,
            PreviousStep = previousStep,
            NextStep = next,
            Description = $"新建任务「{name}」到 {project}，{priority}，{status}，日期 {date}"
        };
        return true;
    }

    /// <summary>
    /// The field is inserted into the pattern as an alternation. It must be followed directly by
    /// 改为, 设为 or a colon, and the value ends at the first comma or semicolon. For example, "下一步改为
    /// 联系老师；" gives "联系老师". A value that is only whitespace trims to empty and returns false.
    /// </summary>
    private static bool TryReadField(string text, string field, out string value)
    {
        value = Regex.Match(text, "(?:" + field + ")(?:改为|设为|[:：])\\s*(?<v>[^，,；;]+)").Groups["v"].Value.Trim();
        return value != "";
    }

    /// <summary>
    /// This checks shape only, so a value like 9999-99-99 is accepted unchanged.
    /// </summary>
    private static bool TryReadDate(string text, out string date)
    {
        date = Regex.Match(text, "\\d{4}-\\d{2}-\\d{2}").Value;
        return date != "";
    }

    /// <summary>
    /// The checks run in order, so text containing both "进行中" and "完成" yields in-progress.
    /// </summary>
    private static bool TryReadStatus(string text, out string status)
    {
        status = text.Contains("待开始") ? "⏳待开始" :
            text.Contains("进行中") ? "🔄进行中" :
            text.Contains("已完成") || text.Contains("完成") ? "🟢已完成" :
            text.Contains("已停滞") || text.Contains("停滞") ? "🔴已停滞" : "";
        return status != "";
    }

    /// <summary>
    /// P0 is checked first, so text mentioning both P0 and P2 yields the P0 form.
    /// </summary>
    private static bool TryReadPriority(string text, out string priority)
    {
        priority = Regex.IsMatch(text, "P0", RegexOptions.IgnoreCase) ? "🔴P0" :
            Regex.IsMatch(text, "P1", RegexOptions.IgnoreCase) ? "🟠P1" :
            Regex.IsMatch(text, "P2", RegexOptions.IgnoreCase) ? "🟡P2" :
            Regex.IsMatch(text, "P3", RegexOptions.IgnoreCase) ? "⚪P3" : "";
        return priority != "";
    }
}
