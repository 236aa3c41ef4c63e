/*
 * Builds today's task list from the tasks of a recent date. It serializes those tasks into a
 * prompt, sends the prompt to the language-model service and maps the JSON array in the reply back
 * into new TaskItem objects, with priority and status forced into fixed label sets. If the service
 * reports it is not configured, the reply has no parseable array, or no named rows remain, the
 * result is a copy of the source tasks without the completed ones.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TaskBoard.Models;

namespace TaskBoard.Services;

/// <summary>
/// 使用 DeepSeek 根据最近任务和备忘录生成每天任务。
/// </summary>
public sealed class DailyTaskGenerationService
{
    private readonly LlmService _llm = new();

    /// <summary>
    /// sourceDate is used only as text in the prompt. The returned TaskItems are new objects whose
    /// Id and dates are left unset here.
    /// </summary>
    public async Task<List<TaskItem>> GenerateAsync(string sourceDate, IReadOnlyList<TaskItem> sourceTasks)
    {
        if (!_llm.IsConfigured)
            return BuildSafeFallback(sourceTasks);

        // Each task is projected to an anonymous shape so only these fields reach the model.
        // Default serializer options keep the PascalCase property names.
        var taskJson = JsonSerializer.Serialize(sourceTasks
            .Select(task => new
            {
                task.Id,
                task.Name,
                task.Project,
                task.Priority,
                task.Status,
                task.PreviousStep,
                task.NextStep,
                task.StatusChangedAt,
                task.UnattendedDays
            }));
        var prompt = $"""
最近任务日期：{sourceDate}
以下是该日全部任务及其任务备忘录：
{taskJson}

请分析任务的完成、推进、停滞、取消和优先级变化，生成今天真正需要执行的任务。
只返回 JSON 数组，不要 Markdown。每项字段必须是：name、project、priority、status。
priority 只能是 🔴P0、🟠P1、🟡P2、⚪P3；status 只能是 ⏳待开始、🔄进行中、🔴已停滞。
previousStep 应说明上一步做了什么，nextStep 表示下一步计划。
已完成且无需后续动作的任务不要生成；不要为了凑数创造无依据的任务。
""";
        var reply = await _llm.AskAsync("你是每日任务规划器。你的输出必须是可解析的 JSON 数组，并严格基于输入任务及备忘录。", prompt);
        // Only JsonException is caught here, which covers malformed JSON, type mismatches and the
        // missing-array case raised by ExtractJsonArray. A failure inside AskAsync happens before
        // this block.
        try
        {
            var json = ExtractJsonArray(reply);
            var rows = JsonSerializer.Deserialize<List<GeneratedTask>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            var result = rows
                .Where(row => !string.IsNullOrWhiteSpace(row.Name))
                .Select(row => new TaskItem
                {
                    Name = row.Name.Trim(),
                    Project = string.IsNullOrWhiteSpace(row.Project) ? "个人" : row.Project.Trim(),
                    Priority = NormalizePriority(row.Priority),
                    Status = NormalizeStatus(row.Status),
                    PreviousStep = row.Note?.Trim() ?? row.PreviousStep?.Trim() ?? "",
                    NextStep = row.NextStep?.Trim() ?? ""
                })
                .ToList();
            // An empty array, or one whose rows all have blank names, falls back instead of
            // returning an empty list.
            return result.Count > 0 ? result : BuildSafeFallback(sourceTasks);
        }
        catch (JsonException error)
        {
            LogService.Error("每日任务生成结果解析失败：" + error.Message);
            return BuildSafeFallback(sourceTasks);
        }
    }

    private sealed class GeneratedTask
    {
        public string Name { get; set; } = "";
        public string Project { get; set; } = "";
        public string Priority { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Note { get; set; }
        public string? PreviousStep { get; set; }
        public string? NextStep { get; set; }
    }

    private static string ExtractJsonArray(string text)
    {
        // The greedy match runs from the first '[' to the last ']', so prose around the array is
        // dropped. For example, "Here: [ {...} ] ok" yields "[ {...} ]".
        var match = Regex.Match(text, @"\[[\s\S]*\]");
        if (!match.Success) throw new JsonException("模型未返回 JSON 数组。");
        return match.Value;
    }

    /// <summary>
    /// Copies only the listed fields, so Id, dates and status stamps of the source tasks are not
    /// carried over. Only tasks whose status differs from the completed label are kept.
    /// </summary>
    private static List<TaskItem> BuildSafeFallback(IEnumerable<TaskItem> sourceTasks) =>
        sourceTasks
            .Where(task => task.Status != "🟢已完成")
            .Select(task => new TaskItem
            {
                Name = task.Name,
                Project = task.Project,
                Priority = task.Priority,
                Status = task.Status,
                PreviousStep = task.PreviousStep,
                NextStep = task.NextStep
            })
            .ToList();

    /// <summary>
    /// Any other value, including an empty one, becomes the P1 label.
    /// </summary>
    private static string NormalizePriority(string value) =>
        value is "🔴P0" or "🟠P1" or "🟡P2" or "⚪P3" ? value : "🟠P1";

    /// <summary>
    /// Only the in-progress and stalled labels pass through. Everything else, including the
    /// completed label, becomes the pending label.
    /// </summary>
    private static string NormalizeStatus(string value) =>
        value is "🔄进行中" or "🔴已停滞" ? value : "⏳待开始";
}
