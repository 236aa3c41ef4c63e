/*
 * Describes one task operation parsed from a sentence: the action name, the target TaskId and
 * optional new field values, with a Description and an IsDangerous flag kept beside them.
 */
namespace TaskBoard.Models;

/// <summary>由一句话解析出的任务操作，确认后交给 TaskToolService.Execute。</summary>
public sealed class TaskActionPlan
{
    public string Action { get; set; } = "";
    public int TaskId { get; set; }
    public string? Value { get; set; }
    public string? Name { get; set; }
    public string? Project { get; set; }
    public string? Priority { get; set; }
    public string? Status { get; set; }
    public string? Date { get; set; }
    public string? PreviousStep { get; set; }
    public string? NextStep { get; set; }
    public string Description { get; set; } = "";
    public bool IsDangerous { get; set; }
}
