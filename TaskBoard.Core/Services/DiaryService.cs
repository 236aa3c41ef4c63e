/*
 * Provides date- and keyword-based access to diary entries kept in the shared task JSON file.
 * DateTime arguments are turned into invariant yyyy-MM-dd strings, which the store compares as
 * strings. Each query returns a list freshly loaded from the file. Keyword search loads the whole
 * date range and filters in memory, while saves and deletes pass straight to the store.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

/// <summary>
/// 日记引擎存储；支持按日期/关键词查询
/// </summary>
public sealed class DiaryService
{
    /// <summary>
    /// Opened on the path TaskService resolves. The store rereads the file on every call, so writes
    /// made through other instances are visible here.
    /// </summary>
    private readonly TaskDataService _service = TaskServiceHelper.CreateDataService();

    /// <summary>按精确日期查找日记</summary>
    public DiaryEntry? GetDiaryByDate(DateTime date)
    {
        // When a date has several entries, this returns the one created earliest.
        var d = _service.GetDiary(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (d is not null) d.Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return d;
    }

    public List<DiaryEntry> GetDiariesByDate(DateTime date) =>
        _service.GetDiariesForDate(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public void DeleteDiary(string entryId) => _service.DeleteDiary(entryId);

    /// <summary>获取最近 N 天的日记</summary>
    public List<DiaryEntry> GetRecentDiaries(int count) => _service.GetRecentDiaries(count);

    /// <summary>关键词搜索（标题 + 内容 + 心情 + 标签）</summary>
    public List<DiaryEntry> SearchDiaries(string query)
    {
        // A blank query returns nothing rather than every entry.
        if (string.IsNullOrWhiteSpace(query)) return [];
        var q = query.Trim();
        // Under ordinal comparison these bounds cover every four-digit yyyy-MM-dd string, so every
        // stored entry is loaded.
        return _service.GetDiariesInRange("0001-01-01", "9999-12-31")
            .Where(e => e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || e.Content.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || e.Mood.Any(m => m.Contains(q, StringComparison.OrdinalIgnoreCase))
                     || e.Tags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(e => e.Date)
            .ThenByDescending(e => e.UpdatedAt)
            .ToList();
    }

    /// <summary>按月份范围查询</summary>
    public List<DiaryEntry> GetDiariesByMonth(int year, int month)
    {
        // DaysInMonth sets the last day, so February of a leap year ends on day 29. An invalid
        // month makes the DateTime constructor throw.
        var from = new DateTime(year, month, 1);
        var to = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        return _service.GetDiariesInRange(from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>获取所有日记（兼容旧调用）</summary>
    public List<DiaryEntry> GetAllDiaries() => _service.GetDiariesInRange("0001-01-01", "9999-12-31");

    /// <summary>保存或更新日记</summary>
    public void SaveDiary(DiaryEntry entry)
    {
        // Assigns an EntryId when it is blank and replaces any stored entry with the same id.
        _service.UpsertDiary(entry);
    }
}
