/*
 * Holds one diary entry with its mood and tag lists and the ids of tasks linked to it.
 */
namespace TaskBoard.Models;

/// <summary>一篇日记；同一天可以有多篇。</summary>
public sealed class DiaryEntry
{
    public string EntryId { get; set; } = "";
    public string Date { get; set; } = "";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public List<string> Mood { get; set; } = [];
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// The tests fill it as the date, a space and a time such as 08:00:00.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public List<int> GeneratedTaskIds { get; set; } = [];
}
