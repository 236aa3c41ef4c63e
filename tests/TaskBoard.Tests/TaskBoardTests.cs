/*
 * Checks the task services against a fresh taskboard.json for each test, since xUnit builds a new
 * class instance per test and the field initializer calls UseFreshFolder. Persistence is proved by
 * creating new TaskService instances, which read the same file path from the environment. The
 * tests cover normalizing priority and status display strings, assigning ids, archiving,
 * restoring, deleting, check-in revisions, and turning Chinese text commands into TaskToolService
 * plans that may be executed.
 */
using TaskBoard.Models;
using TaskBoard.Services;
using TaskStatus = TaskBoard.Models.TaskStatus;

namespace TaskBoard.Tests;

public class TaskBoardTests
{
    /// <summary>
    /// The returned path lets TaskDataService open the same file that TaskService finds through the
    /// environment.
    /// </summary>
    private readonly string _dataFile = TestEnvironment.UseFreshFolder();
    private static readonly DateTime Today = DateTime.Today;
    private static readonly DateTime Tomorrow = DateTime.Today.AddDays(1);

    [Fact]
    public void BoardJobsAreSeenAgainFromANewService()
    {
        var tasks = new TaskService();
        // Setting PriorityClass and StatusEnum is enough, because the emoji display strings are
        // derived from them. The lowercase "p2" on the next task still becomes "🟡P2", and leaving
        // the status unset gives "⏳待开始".
        tasks.AddTask(new TaskItem { Name = "写周报", Project = "学校", PriorityClass = "P0", StatusEnum = TaskStatus.InProgress, Date = Today, PreviousStep = "计划好了提纲" });
        tasks.AddTask(new TaskItem { Name = "跑步", Project = "生活", PriorityClass = "p2", Date = Tomorrow, NextStep = "制定训练计划" });
        var report = tasks.GetTasksByDate(Today).Single();
        var run = tasks.GetTasksByDate(Tomorrow).Single();
        Assert.Equal(("🔴P0", "🔄进行中", "🟡P2", "⏳待开始"), (report.Priority, report.Status, run.Priority, run.Status));
        Assert.NotEqual(report.Id, run.Id);

        // Moving the report to Tomorrow and then archiving it leaves Today empty and Tomorrow
        // holding only the run.
        report.Name = "写周报初稿";
        report.Date = Tomorrow;
        tasks.UpdateTask(report);
        var toggled = tasks.GetAllActiveTasks().Single(task => task.Id == run.Id);
        toggled.StatusEnum = TaskStatus.Done;
        tasks.UpdateTask(toggled);
        // The status changed once, so StatusRevision is 1. CheckIn copies that revision and its
        // timestamp into the LastCheckin fields.
        tasks.CheckIn(run.Id);
        tasks.ArchiveTask(report.Id);

        var fresh = new TaskService();
        Assert.Empty(fresh.GetTasksByDate(Today));
        var done = fresh.GetTasksByDate(Tomorrow).Single();
        Assert.Equal((TaskStatus.Done, 1, 1), (done.StatusEnum, done.StatusRevision, done.LastCheckinStatusRevision));
        Assert.NotEmpty(done.CompletedAt);
        Assert.Equal(done.StatusChangedAt, done.LastCheckinStatusAt);
        var archived = fresh.GetArchivedTasks().Single();
        Assert.Equal(("写周报初稿", TaskStatus.InProgress), (archived.Name, archived.Status));
        // "计划" matches the archived task's PreviousStep and the active task's NextStep, so search
        // covers archived tasks. The ids are sorted because the result order is not asserted.
        Assert.Equal([report.Id, run.Id], fresh.SearchTasks("计划").Select(task => task.Id).Order());

        // Restoring clears ArchivedAt to "" and puts the task back under its date.
        fresh.RestoreArchivedTask(report.Id);
        fresh.DeleteTask(run.Id);
        var restored = new TaskService().GetTasksByDate(Tomorrow).Single();
        Assert.Equal((report.Id, ""), (restored.Id, restored.ArchivedAt));
        Assert.Empty(new TaskService().GetArchivedTasks());
    }

    [Fact]
    public void TaskWithOnlyStringsKeepsThemAndGetsTheNextFreeId()
    {
        // The archived task still holds id 1, so the next task gets 2 and not 1.
        var data = new TaskDataService(_dataFile);
        data.AddTask(new TaskItem { Name = "旧任务" });
        data.ArchiveTask(1);
        var tasks = new TaskService();
        // Only display strings are given. StatusDisplay and PriorityClass are expected to be those
        // strings without the emoji, and with no Date the task lands on Today with CurrentDate
        // equal to OriginalDate.
        tasks.AddTask(new TaskItem { Name = "读论文", Priority = "⚪P3", Status = "🔴已停滞" });

        var stored = tasks.GetTasksByDate(Today).Single();
        Assert.Equal((2, "⚪P3", "🔴已停滞", "已停滞", "P3"), (stored.Id, stored.Priority, stored.Status, stored.StatusDisplay, stored.PriorityClass));
        Assert.Equal(stored.CurrentDate, stored.OriginalDate);
    }

    [Fact]
    public void TaskToolPlansCreateEditAndRefuse()
    {
        var data = new TaskDataService(_dataFile);
        var tool = new TaskToolService(data);

        Assert.True(tool.TryCreatePlan("新建任务：写论文，项目：学校，P0，下一步：查资料", out var create));
        tool.Execute(create);
        var task = data.GetTasks(data.GetToday()).Single();
        Assert.Equal(("写论文", "学校", "🔴P0", "⏳待开始", "查资料"), (task.Name, task.Project, task.Priority, task.Status, task.NextStep));

        // These fields are set first to show that editing only the next step keeps DueDate and
        // today's daily priority.
        task.DueDate = "2030-01-31";
        task.DailyPriority = "today_must";
        task.DailyPriorityDate = data.GetToday();
        data.UpdateTask(task);
        Assert.True(tool.TryCreatePlan($"任务 #{task.Id} 下一步改为 写第二章", out var step));
        tool.Execute(step);
        var edited = data.GetTasks(data.GetToday()).Single();
        Assert.Equal(("写第二章", "2030-01-31", "today_must"), (edited.NextStep, edited.DueDate, edited.EffectiveDailyPriority));

        Assert.True(tool.TryCreatePlan($"任务 #{task.Id} 上一步改为 列好提纲", out var previous));
        tool.Execute(previous);
        Assert.True(tool.TryCreatePlan($"任务 #{task.Id} 下一步改为 完成第三章", out var next));
        tool.Execute(next);
        var stepped = data.GetTasks(data.GetToday()).Single();
        // Step edits change neither the status nor the other step.
        Assert.Equal(("列好提纲", "完成第三章", "⏳待开始"), (stepped.PreviousStep, stepped.NextStep, stepped.Status));
        Assert.True(tool.TryCreatePlan($"任务 #{task.Id} 已完成", out var done));
        // These plans are inspected and not executed. The "已完成" command maps to a status action
        // with the display value "🟢已完成".
        Assert.Equal(("status", "🟢已完成"), (done.Action, done.Value));
        Assert.True(tool.TryCreatePlan($"归档已完成的任务 #{task.Id}", out var archive));
        // Archive and delete plans are both marked dangerous.
        Assert.Equal(("archive", true), (archive.Action, archive.IsDangerous));

        Assert.True(tool.TryCreatePlan($"删除任务 #{task.Id}", out var delete));
        Assert.Equal(("delete", true), (delete.Action, delete.IsDangerous));
        // A request that names the task by text and not by "#id" yields no plan.
        Assert.False(tool.TryCreatePlan("把写论文改成进行中", out _));
    }
}
