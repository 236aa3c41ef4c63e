/*
 * Checks diary storage through fresh DiaryService instances, so each assert reads what was saved.
 * It covers lookup by date, search, month and recency, replacing and deleting entries, and sharing
 * one file with tasks.
 */
using TaskBoard.Models;
using TaskBoard.Services;

namespace TaskBoard.Tests;

public class DiaryTests
{
    public DiaryTests() => TestEnvironment.UseFreshFolder();

    private static DiaryEntry Entry(string id, string date, string time, string content, string mood = "", string tag = "") => new()
    {
        EntryId = id, Date = date, Content = content, CreatedAt = $"{date} {time}", UpdatedAt = $"{date} {time}",
        Mood = mood == "" ? [] : [mood], Tags = tag == "" ? [] : [tag]
    };

    [Fact]
    public void DiariesAreFoundByDateSearchMonthAndRecency()
    {
        var diaries = new DiaryService();
        diaries.SaveDiary(Entry("morning", "2026-03-01", "08:00:00", "上午跑了五公里", tag: "运动"));
        diaries.SaveDiary(Entry("evening", "2026-03-01", "21:00:00", "晚上读书"));
        diaries.SaveDiary(Entry("february", "2026-02-27", "22:00:00", "写报告到很晚", mood: "疲惫"));
        // This save reuses the first entry's EntryId, so it replaces that entry's content and
        // keeps its place instead of adding a fourth entry.
        diaries.SaveDiary(Entry("morning", "2026-03-01", "08:00:00", "上午跑了十公里", tag: "运动"));

        var reread = new DiaryService();
        Assert.Equal(["morning", "evening"], reread.GetDiariesByDate(new DateTime(2026, 3, 1)).Select(entry => entry.EntryId));
        Assert.Equal("上午跑了十公里", reread.GetDiaryByDate(new DateTime(2026, 3, 1))!.Content);
        // Search matches tags and moods, not only content.
        Assert.Equal("morning", reread.SearchDiaries("运动").Single().EntryId);
        Assert.Equal("february", reread.SearchDiaries("疲惫").Single().EntryId);
        Assert.Equal("february", reread.GetDiariesByMonth(2026, 2).Single().EntryId);
        // Recent diaries come newest first; GetAllDiaries below lists oldest first.
        Assert.Equal(["evening", "morning"], reread.GetRecentDiaries(2).Select(entry => entry.EntryId));

        reread.DeleteDiary("morning");
        Assert.Equal(["february", "evening"], new DiaryService().GetAllDiaries().Select(entry => entry.EntryId));
    }

    [Fact]
    public void TasksAndDiariesInOneFileDoNotOverwriteEachOther()
    {
        var tasks = new TaskService();
        var diaries = new DiaryService();
        tasks.AddTask(new TaskItem { Name = "买菜" });
        diaries.SaveDiary(Entry("today", "2026-03-02", "09:00:00", "今天买菜"));
        // The check-in comes after the diary save. The asserts show the task write keeps the
        // diary, and the diary write kept the task added before it.
        tasks.CheckIn(1);

        Assert.Single(new DiaryService().GetAllDiaries());
        Assert.NotEmpty(new TaskService().GetAllActiveTasks().Single().LastCheckinAt);
    }
}
