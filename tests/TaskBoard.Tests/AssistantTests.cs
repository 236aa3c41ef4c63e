/*
 * Covers the rule-based briefing, the summary counts, local replies, settings storage and editable
 * memory, with each test starting from a fresh folder.
 */
using TaskBoard.Models;
using TaskBoard.Services;
using TaskStatus = TaskBoard.Models.TaskStatus;

namespace TaskBoard.Tests;

public class AssistantTests
{
    public AssistantTests() => TestEnvironment.UseFreshFolder();

    /// <summary>
    /// Traced through BriefingService, both 工作 tasks are unfinished, with ranks 1 and 0. So 修复报错
    /// (P0, stuck) leads. 学习 is all done, ranks 9 and sorts last.
    /// </summary>
    private static List<TaskItem> Scope() =>
    [
        new() { Id = 1, Name = "整理笔记", Project = "学习", PriorityClass = "P2", StatusEnum = TaskStatus.Done },
        new() { Id = 2, Name = "写周报", Project = "工作", PriorityClass = "P1", StatusEnum = TaskStatus.Todo, NextStep = "列三条要点" },
        new() { Id = 3, Name = "修复报错", Project = "工作", PriorityClass = "P0", StatusEnum = TaskStatus.Stuck, CreatedAt = DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd") }
    ];

    [Fact]
    public async Task BriefingWithoutKeyIsRuleBased()
    {
        var segments = await new AssistantService().BuildBriefingAsync(Scope());

        // There is one segment per project, then the reminder for the stuck task, then the action.
        // An empty scope gives a single overview.
        Assert.Equal(["overview", "project", "project", "reminder", "action"], segments.Select(segment => segment.Type));
        Assert.Contains("共有 3 个任务，待处理 2 个，已完成 1 个", segments[0].Text);
        Assert.Equal("工作", segments[1].Title);
        Assert.Contains("建议先关注「修复报错」", segments[1].Text);
        Assert.Contains("已经全部完成", segments[2].Text);
        Assert.Contains("「修复报错」已停滞", segments[3].Text);
        Assert.Contains("修复报错", segments[4].Text);
        Assert.Single(await new AssistantService().BuildBriefingAsync([]));
    }

    [Fact]
    public void SummaryCountsAndRanksProjects()
    {
        var summary = new BriefingService().BuildSummary(Scope());

        // HighPriority is 2 because both unfinished tasks are P0 or P1. DoneRate is 0 for 工作
        // because neither of its two tasks is done.
        Assert.Equal((3, 2, 1, 2, 1), (summary.Total, summary.Active, summary.Done, summary.HighPriority, summary.Stalled));
        var work = summary.Projects[0];
        Assert.Equal(("工作", 0d, 0, 1, 1, 3), (work.Name, work.DoneRate, work.Progress, work.Pending, work.Stalled, work.SuggestedTaskId));
        // A task created five days ago with no check-in is expected to count five unattended days.
        Assert.Equal(5, Scope()[2].UnattendedDays);
    }

    [Fact]
    public async Task LocalReplyCoversStalledOverviewAndEmptyScope()
    {
        var assistant = new AssistantService();

        // These questions are answered without a model. The stalled count and the top task are
        // expected in the reply.
        Assert.StartsWith("当前有 1 个停滞任务", await assistant.ReplyAsync("我是不是在拖延", Scope()));
        Assert.Contains("「工作」项目中的「修复报错」", await assistant.ReplyAsync("今天先做什么", Scope()));
        Assert.StartsWith("当前筛选范围没有任务", await assistant.ReplyAsync("今天先做什么", []));
    }

    [Fact]
    public void SettingsRoundTripAndFallBackToDefaults()
    {
        var defaults = AppSettingsService.Load();
        Assert.Equal(("off", false, true, false, "weekly"),
            (defaults.ReadAloudMode, defaults.AutoSaveDiary, defaults.AllowMidCycleTasks, defaults.FollowSystemTheme, defaults.TaskCycle));

        AppSettingsService.Save(new AppSettings { ReadAloudMode = "auto", AutoSaveDiary = true, AllowMidCycleTasks = false, FollowSystemTheme = true, TaskCycle = "monthly" });
        var saved = AppSettingsService.Load();
        Assert.Equal(("auto", true, false, true, "monthly"),
            (saved.ReadAloudMode, saved.AutoSaveDiary, saved.AllowMidCycleTasks, saved.FollowSystemTheme, saved.TaskCycle));

        // Off Windows, ApplicationData resolves to XDG_CONFIG_HOME, so this overwrites the file
        // that Load reads. Broken JSON must fall back to defaults.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "TaskBoard", "settings.json"), "{ broken");
        Assert.Equal("weekly", AppSettingsService.Load().TaskCycle);
    }

    [Fact]
    public void EditableMemoryFeedsThePromptContext()
    {
        var memory = new MemoryService();
        Assert.Equal("", memory.LoadEditableMemory());

        // The surrounding spaces are expected to be trimmed. Both texts and all section headings
        // must appear in the prompt context.
        memory.SaveEditableMemory("  喜欢早起  ");
        memory.AppendMemory("在准备考试");

        Assert.StartsWith("喜欢早起", new MemoryService().LoadEditableMemory());
        var context = memory.LoadPromptContext();
        foreach (var part in new[] { "## 人格设定", "## 用户偏好", "## 动态记忆", "喜欢早起", "在准备考试", "当前时间：" })
            Assert.Contains(part, context);
    }
}
