/*
 * Counts tasks and builds a spoken briefing from fixed rules, with no model call. BuildSummary
 * groups tasks by project and ranks the projects by their most pressing unfinished task.
 * BuildRuleBasedBriefing turns that summary into overview, project, reminder and action segments.
 * Both methods take the order of unfinished tasks from Pressing, and PriorityOrder turns a
 * priority class into a rank.
 */
using TaskBoard.Models;
using TaskStatus = TaskBoard.Models.TaskStatus;

namespace TaskBoard.Services;

/// <summary>不依赖大模型的任务统计与规则讲解；大模型不可用时作为回退。</summary>
public sealed class BriefingService
{
    public TaskScopeSummary BuildSummary(IEnumerable<TaskItem> tasks)
    {
        // Materialized once, because the input is counted many times below.
        var list = tasks.ToList();
        // HighPriority counts unfinished tasks ranked 0 or 1 (P0, P1). Projects sort first by the
        // rank of their suggested task. A project with every task done has no suggested task and
        // gets 9, so it sorts last. Ties go to more stuck tasks, then more unfinished tasks, then
        // name. GroupBy yields no empty groups, so DoneRate never divides by zero. One done task
        // out of four gives 25.
        return new TaskScopeSummary
        {
            Total = list.Count,
            Done = list.Count(task => task.StatusEnum == TaskStatus.Done),
            Active = list.Count(task => task.StatusEnum != TaskStatus.Done),
            HighPriority = Pressing(list).Count(task => PriorityOrder(task) <= 1),
            Stalled = list.Count(task => task.StatusEnum == TaskStatus.Stuck),
            Projects = list
                .GroupBy(task => task.Project)
                .Select(group => (Name: group.Key, Tasks: group.ToList(), Suggested: Pressing(group).FirstOrDefault()))
                .OrderBy(project => project.Suggested is null ? 9 : PriorityOrder(project.Suggested))
                .ThenByDescending(project => project.Tasks.Count(task => task.StatusEnum == TaskStatus.Stuck))
                .ThenByDescending(project => project.Tasks.Count(task => task.StatusEnum != TaskStatus.Done))
                .ThenBy(project => project.Name)
                .Select(project => new ProjectSummary
                {
                    Name = project.Name,
                    Total = project.Tasks.Count,
                    Done = project.Tasks.Count(task => task.StatusEnum == TaskStatus.Done),
                    DoneRate = project.Tasks.Count(task => task.StatusEnum == TaskStatus.Done) * 100d / project.Tasks.Count,
                    Progress = project.Tasks.Count(task => task.StatusEnum == TaskStatus.InProgress),
                    Pending = project.Tasks.Count(task => task.StatusEnum == TaskStatus.Todo),
                    Stalled = project.Tasks.Count(task => task.StatusEnum == TaskStatus.Stuck),
                    SuggestedTaskId = project.Suggested?.Id ?? 0,
                    SuggestedTaskName = project.Suggested?.Name ?? ""
                })
                .ToList()
        };
    }

    public List<BriefingSegment> BuildRuleBasedBriefing(IEnumerable<TaskItem> tasks)
    {
        var list = tasks.ToList();
        var summary = BuildSummary(list);
        // An empty scope gets a single overview segment and nothing else.
        if (summary.Total == 0)
            return [new() { Type = "overview", Title = "今日讲解", Text = $"{Greeting()}，当前范围还没有任务，可以先新建一件今天想推进的小事。" }];

        var segments = new List<BriefingSegment>
        {
            new() { Type = "overview", Title = "整体概况", Text = $"{Greeting()}，当前共有 {summary.Total} 个任务，待处理 {summary.Active} 个，已完成 {summary.Done} 个。" }
        };
        segments.AddRange(summary.Projects.Select(project => new BriefingSegment
        {
            Type = "project",
            Title = project.Name,
            Text = $"「{project.Name}」完成率 {project.DoneRate:0}%，进行中 {project.Progress} 个，待开始 {project.Pending} 个" +
                   (project.SuggestedTaskName == "" ? "，已经全部完成。" : $"，建议先关注「{project.SuggestedTaskName}」。")
        }));

        var pressing = Pressing(list).ToList();
        // Stuck tasks are named as stalled. Other tasks qualify only when unattended more than
        // three days, so 4 days qualifies and 3 does not.
        var reminders = pressing
            .Where(task => task.StatusEnum == TaskStatus.Stuck || task.UnattendedDays > 3)
            .Select(task => task.StatusEnum == TaskStatus.Stuck ? $"「{task.Name}」已停滞" : $"「{task.Name}」已 {task.UnattendedDays} 天未关注")
            .ToList();
        if (reminders.Count > 0)
            segments.Add(new() { Type = "reminder", Title = "特别提醒", Text = string.Join("，", reminders) + "，看看是否需要调整。" });

        // This is the most pressing unfinished task. Null here means every task is done, because
        // an empty list already returned above.
        var next = pressing.FirstOrDefault();
        segments.Add(new()
        {
            Type = "action",
            Title = "小行动",
            Text = next is null
                ? "今天的任务都完成了，给自己留一点休息的时间。"
                : $"今天先花 5 分钟推进「{next.Name}」" + (string.IsNullOrWhiteSpace(next.NextStep) ? "。" : $"：{next.NextStep}。")
        });
        return segments;
    }

    /// <summary>未完成的任务，按优先级、未关注天数排序。</summary>
    private static IEnumerable<TaskItem> Pressing(IEnumerable<TaskItem> tasks) => tasks
        .Where(task => task.StatusEnum != TaskStatus.Done)
        .OrderBy(PriorityOrder)
        .ThenByDescending(task => task.UnattendedDays)
        .ThenBy(task => task.Id);

    /// <summary>
    /// "P0" gives 0 and "P2" gives 2. Any value that is not two characters long, including an empty
    /// one, ranks 4, after P0 to P3.
    /// </summary>
    private static int PriorityOrder(TaskItem task) =>
        task.PriorityClass is { Length: 2 } priority ? priority[1] - '0' : 4;

    /// <summary>
    /// Hours 5 to 11 are morning and 12 to 17 are afternoon. All other hours, midnight to 4
    /// included, are evening.
    /// </summary>
    private static string Greeting() => DateTime.Now.Hour switch
    {
        >= 5 and < 12 => "上午好",
        >= 12 and < 18 => "下午好",
        _ => "晚上好"
    };
}
