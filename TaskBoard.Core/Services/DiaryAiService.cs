/*
 * Builds prompts for a language model from diary entries, long-term memory and task lists, then
 * turns its replies into diary continuations, coaching advice or candidate tasks. Each public
 * method first checks whether the model is configured and returns an empty or fixed result if it
 * is not. All three prompt paths share BuildContext, which puts the memory text first and the
 * recent entries after it. For task generation, the code extracts the bracketed JSON span from the
 * reply, reads it without case sensitivity and limits priority and status to fixed sets. A parse
 * failure is logged and gives an empty list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TaskBoard.Models;

namespace TaskBoard.Services;

public sealed class DiaryAiService
{
    private readonly LlmService _llm = new();
    private readonly MemoryService _memory = new();

    public bool IsConfigured => _llm.IsConfigured;

    // 让 AI 像你自己一样继续写日记
    public async Task<string> ContinueAsync(IReadOnlyList<DiaryEntry> recent, string currentText)
    {
        // Returning an empty string here means no model call is made, and callers get nothing to
        // insert.
        if (!_llm.IsConfigured) return "";
        if (string.IsNullOrWhiteSpace(currentText)) return "";

        var context = BuildContext(recent);
        // The double-dollar raw string needs double braces to interpolate, so any single braces in
        // the text stay literal.
        var prompt = $$"""
你是用户的「日记共写伙伴」。用户正在写下面这段日记（还没写完），请自然、克制地帮他续写下去。

【风格与背景参考（来自你之前写过的日记）】
{{context}}

【用户正在写的日记（未完成）】
{{currentText}}

【要求】
- 只输出“接着用户最后一句之后”的续写内容，不要重复用户已写的内容，不要加引号，不要解释。
- 语气、人称、用词尽量贴合用户之前的日记风格。
- 长度 1-3 句，像真人在写日记那样自然。
- 如果用户已有明确意图（例如“今天终于把方案做完了”），顺着它自然展开；不要无中生有编造离谱事实。
""";

        var result = await _llm.AskAsync("你是用户的日记共写伙伴，输出简洁、自然、贴合用户本人风格的日记续写。", prompt);
        // The reply is passed through Clean, so code fences the model may add never reach the
        // diary text.
        return Clean(result);
    }

    // 根据日记 + 任务语境生成今日任务
    public async Task<List<TaskItem>> GenerateTasksAsync(DiaryEntry today, IReadOnlyList<DiaryEntry> recent, IEnumerable<TaskItem> existingToday, IEnumerable<TaskItem> previousTasks = null)
    {
        if (!_llm.IsConfigured) return new List<TaskItem>();

        var context = BuildContext(recent);
        var existingJson = JsonSerializer.Serialize(existingToday.Select(task => new
        {
            id = task.Id,
            name = task.Name,
            project = task.Project,
            priority = task.Priority,
            status = task.Status,
            prevStep = task.PreviousStep,
            nextStep = task.NextStep,
            originalDate = task.OriginalDate,
            currentDate = task.CurrentDate,
            dueDate = task.DueDate,
            dailyPriority = task.EffectiveDailyPriority
        }))
        .Replace("previousStep", "prevStep");
        // If previousTasks is null it is serialized as an empty array, so the prompt section still
        // shows valid JSON.
        var previousTasksJson = JsonSerializer.Serialize((previousTasks ?? Enumerable.Empty<TaskItem>()).Select(task => new
        {
            id = task.Id,
            name = task.Name,
            project = task.Project,
            priority = task.Priority,
            status = task.Status,
            prevStep = task.PreviousStep,
            nextStep = task.NextStep,
            originalDate = task.OriginalDate,
            currentDate = task.CurrentDate,
            dueDate = task.DueDate,
            dailyPriority = task.EffectiveDailyPriority
        }));
        var prompt = $$"""
你是与用户长期共同讨论、辅助管理生活的个人生活伙伴。你不是机械的“日记转任务”工具。请结合近期日记、用户长期背景和既有任务，先理解用户真正重视的事情，再提出少量、稳定、可执行的候选行动。

【风格与背景参考】
{{context}}

【前一天的任务（既有任务的记忆，重点参照，保持连贯）】
{{previousTasksJson}}

【今天看板已有的任务】
{{existingJson}}

【今天的日记】
{{today.Content}}

【组合与连贯要求（最重要，必须严格遵守）】
- 必须同时参考上面的"今天的日记"和"既有任务的记忆"，把两者组合成一份完整、去重的今日任务列表；绝不能只看日记、忽略既有任务。
- 查重必须综合比较每条既有任务的全部信息，尤其是 name（名称）和 previousStep（上一步）、nextStep（下一步）；即使名称不同，只要上一步或下一步描述的是同一目标、同一步骤或同一交付物，也视为同一任务，不得重复新增。
- project、status、priority、日期和截止日期用于辅助判断任务是否相同；若只是同一任务进入新阶段，应保留原任务并更新下一步，不要另建相似任务。
- 尽量保持与前一天任务的连贯性和一致性：前一天已有、今天仍需继续推进的任务，尽量原样保留并顺延到今天（名称、项目、优先级尽量不变），让任务列表一天天连贯演进，而不是每天推倒重来。
- 只做必要的增、减、改，不要大幅推翻既有任务：
  · 增：只有今天的日记明确提到、且既有任务里还没有的新事项，才新增为任务。
  · 减：只有前一天或今天看板里已无意义、或已完成且无需后续动作的任务，才移除。
  · 改：仅当任务确实需要调整时才修改（如优先级、状态、措辞），不要随意改名。
- 日记中的情绪、回忆、感受和随想不必转化为任务；只有用户存在明确行动意愿、且确实有执行价值时才提出候选。
- 信息不足时宁可不生成任务，也不要替用户决定。
- 不要为了凑数创造无依据的任务。

【重点分类要求】
- 先从"今天的日记"和"既有任务"里归纳出用户的几个重点分类（即项目分组，如工作/学习/健身/某个具体项目等），把握住这些重点分类。
- 按这些重点分类来组织今日任务：每条任务的 project 都要归入对应的重点分类，让同类的事聚在同一项目下；项目名尽量沿用既有任务里已有的分类。
- 如果既有任务的分类（项目）明显分错或太散，可以在保留任务本身的前提下，把它的项目归类稍微纠正到更合适的重点分类里；但不要为了纠分类而改动任务的其他内容。
- 不要随意创造与现有重点分类无关的新项目名。

【输出格式】
只返回 JSON 数组，不要 Markdown。每项字段必须是：name、project、priority、status、previousStep、nextStep。
priority 只能是 🔴P0、🟠P1、🟡P2、⚪P3；status 只能是 ⏳待开始、🔄进行中、🔴已停滞。
previousStep 说明上一步做了什么或该任务的背景，nextStep 说明下一步计划（新建任务可简洁描述首步行动）。
""";

        var result = await _llm.AskAsync("你是用户长期可信赖的个人生活伙伴。先理解用户的生活、想法与承受能力，不要机械地把日记逐句变成任务。参考全部既有任务避免重复，只提出少量稳定候选；所有候选都将由用户确认后才生效。输出必须是可解析的 JSON 数组。", prompt);
        // Only JsonException is caught here, which covers both a reply with no array (see
        // ExtractJsonArray) and malformed JSON inside one.
        try
        {
            var json = ExtractJsonArray(result);
            var generated = JsonSerializer.Deserialize<List<GeneratedTask>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            // Rows with a blank name are dropped. A blank project falls back to the default
            // project name, and priority and status are forced into the allowed values.
            return generated.Where(row => !string.IsNullOrWhiteSpace(row.Name)).Select(row => new TaskItem
            {
                Name = row.Name.Trim(),
                Project = string.IsNullOrWhiteSpace(row.Project) ? "个人" : row.Project.Trim(),
                Priority = NormalizePriority(row.Priority),
                Status = NormalizeStatus(row.Status),
                PreviousStep = row.Note?.Trim() ?? row.PreviousStep?.Trim() ?? "",
                NextStep = row.NextStep?.Trim() ?? ""
            }).ToList();
        }
        catch (JsonException exception)
        {
            LogService.Error($"日记生成任务解析失败：{exception.Message}");
            return new List<TaskItem>();
        }
    }

    // 根据当前书写的草稿给出续写建议
    public async Task<string> GetContinuationSuggestionAsync(string currentText)
    {
        if (!_llm.IsConfigured) return "";
        if (string.IsNullOrWhiteSpace(currentText)) return "";

        // Passing an empty history makes BuildContext add the memory text plus the no-history hint
        // instead of past entries.
        return await ContinueAsync(new List<DiaryEntry>(), currentText);
    }

    // “今天我该干什么最爽”——结合日记 + 任务 + 历史
    public async Task<string> CoachAsync(DiaryEntry today, IReadOnlyList<DiaryEntry> recent, IEnumerable<TaskItem> todayTasks)
    {
        // Unlike the other methods, this one returns a readable hint rather than an empty string,
        // so the text can be shown as it is.
        if (!_llm.IsConfigured)
            return "配置好 DeepSeek API Key 后，AI 教练就能结合你的日记与任务给出今日建议。";

        var context = BuildContext(recent);
        var tasksJson = JsonSerializer.Serialize(todayTasks.Select(task => new
        {
            task.Name,
            task.Project,
            task.Priority,
            task.Status,
            task.PreviousStep,
            task.NextStep
        }));
        var prompt = $"""
你是用户的「生活教练」，结合用户的日记与今天任务，用朋友般的口吻告诉他：基于他记录的现状，今天最该推进什么、先做什么、注意什么卡点。

【风格与背景参考】
{context}

【今天的日记】
{today.Content}

【今天看板的任务】
{tasksJson}

【要求】
- 直接说建议，不超过 4 句，每句适合朗读。
- 先点出今天最该做的一件事（如果能从日记里看出来），再给一个最小的启动动作。
- 语气温和直接，像了解他的老朋友；不要套话、不要自称教练。
""";

        var result = await _llm.AskAsync("你是用户的日记教练，结合日记与任务给出简短、可执行、适合朗读的今日建议。", prompt);
        // A blank reply is replaced with a fixed retry message. Any other reply has its code
        // fences stripped.
        return string.IsNullOrWhiteSpace(result) ? "暂时无法生成建议，稍后再试。" : Clean(result);
    }

    private string BuildContext(IReadOnlyList<DiaryEntry> recent)
    {
        var sb = new System.Text.StringBuilder();

        // 长期记忆注入（灵魂/偏好/项目背景/动态记忆/天气）
        var memory = _memory.LoadPromptContext();
        // Memory is added only when it is non-blank, so an empty memory adds no heading.
        if (!string.IsNullOrWhiteSpace(memory))
            sb.AppendLine("【长期记忆：你的人设与对用户的了解】\n" + memory + "\n");

        // With no history the method returns right after the hint, so only memory and the hint
        // reach the prompt.
        if (recent == null || recent.Count == 0)
        {
            sb.AppendLine("（用户还没有历史日记，按自然、真诚、略带反思的日记口吻续写即可。）");
            return sb.ToString();
        }

        // Takes the first 14 entries in the order given and writes them in reverse. A newest-first
        // list therefore appears oldest-first.
        foreach (var item in recent.Take(14).Reverse())
        {
            // Long entries are cut to 240 characters plus an ellipsis. A 300-character entry
            // becomes 241 characters.
            var content = item.Content.Length > 240 ? item.Content[..240] + "…" : item.Content;
            sb.AppendLine($"- {item.Date}：{content}");
        }
        return sb.ToString();
    }

    private static string Clean(string text) =>
        (text ?? "").Replace("```json", "").Replace("```markdown", "").Replace("```", "").Trim();

    /// <summary>
    /// Receives the parsed rows. Note is accepted as an alternative name for the previous-step
    /// text.
    /// </summary>
    private sealed class GeneratedTask
    {
        public string Name { get; set; } = "";
        public string Project { get; set; } = "";
        public string Priority { get; set; } = "";
        public string Status { get; set; } = "";
        public string Note { get; set; }
        public string PreviousStep { get; set; }
        public string NextStep { get; set; }
    }

    private static string ExtractJsonArray(string text)
    {
        // The greedy match runs from the first '[' to the last ']'. In "a [1] b [2] c" it captures
        // "[1] b [2]".
        var match = Regex.Match(text, @"\[[\s\S]*\]");
        if (!match.Success)
            throw new JsonException("模型未返回 JSON 数组。");
        return match.Value;
    }

    /// <summary>
    /// Any value outside the four allowed priorities, including null, becomes 🟠P1.
    /// </summary>
    private static string NormalizePriority(string value) => value is "🔴P0" or "🟠P1" or "🟡P2" or "⚪P3" ? value : "🟠P1";
    /// <summary>
    /// Anything other than in-progress or stalled, including null or unknown text, becomes the
    /// not-started status.
    /// </summary>
    private static string NormalizeStatus(string value) => value is "🔄进行中" or "🔴已停滞" ? value : "⏳待开始";
}
