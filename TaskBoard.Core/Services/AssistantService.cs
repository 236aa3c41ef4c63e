/*
 * Produces the assistant's Chinese text for a set of tasks: a daily briefing, chat replies, and
 * structured task actions parsed from the conversation. Each public method first works out a local
 * result or null. When the LLM is configured, it then builds a prompt from the task summary, a
 * priority-sorted task list and, for the briefing and chat, the memory context. LLM exceptions and
 * blank answers fall back to the local result. AddHistory fills the in-memory _history that
 * ReplyAsync, TryExtractActionAsync and TryParseActionAsync all read, so a turn is visible to the
 * model only after it has been recorded there.
 */
using System.Text;
using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

/// <summary>
/// The conversation state lives in the instance, so each new AssistantService starts with an empty
/// history.
/// </summary>
public sealed class AssistantService
{
    /// <summary>
    /// The three collaborators are created per instance with their parameterless constructors and
    /// are never replaced.
    /// </summary>
    private readonly BriefingService _briefing = new();
    private readonly MemoryService _memory = new();
    private readonly LlmService _llm = new();

    // =====================================================================
    // 多轮对话记录（仅保存在会话内，不持久化）
    // =====================================================================
    private readonly List<(string Role, string Text)> _history = new();
    /// <summary>
    /// AddHistory applies this as MaxHistoryTurns * 2 entries, so at most 16 entries are kept.
    /// </summary>
    private const int MaxHistoryTurns = 8; // 最近几轮（用户+助手各算一条）

    /// <summary>
    /// Returns either the rule-based segments or a single LLM-written "overview" segment. The
    /// caller gets no other shape.
    /// </summary>
    public async Task<List<BriefingSegment>> BuildBriefingAsync(IEnumerable<TaskItem> scopeTasks)
    {
        // The input is materialised once so the count check and the later passes all see the same
        // tasks.
        var tasks = scopeTasks.ToList();
        // The fallback is built before any LLM work, so every early return and the catch block can
        // reuse it.
        var fallback = _briefing.BuildRuleBasedBriefing(tasks);
        // An empty scope skips the LLM entirely. Only the rule-based briefing describes it.
        if (!_llm.IsConfigured || tasks.Count == 0) return fallback;

        try
        {
            var summary = _briefing.BuildSummary(tasks);
            var memory = _memory.LoadPromptContext();
            var timeDesc = GetTimeDescription();
            // The prompt's data section is the aggregate summary followed by the per-task list,
            // joined by one newline.
            var prompt = BuildBriefingPrompt(BuildSummaryText(summary) + "\n" + BuildDetailedTaskList(tasks), timeDesc);
            var result = await _llm.AskAsync(memory, prompt);
            // A whitespace-only answer counts as a failure rather than as an empty briefing.
            if (string.IsNullOrWhiteSpace(result)) return fallback;
            return new List<BriefingSegment>
            {
                new() { Type = "overview", Title = "今日讲解", Text = result.Trim() }
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The caller still receives the fallback.
            LogService.Error($"结构化讲解生成失败：{ex.Message}");
            return fallback;
        }
    }
    /// <summary>
    /// Asks for plain text with no JSON or Markdown, because the result goes straight into one
    /// segment's Text without any parsing.
    /// </summary>
    private static string BuildBriefingPrompt(string summaryText, string timeDescription) =>
        "你是任务管家，基于以下任务摘要和明细生成今日任务讲解。\r\n" +
        "当前时间：" + timeDescription + "。请根据当前时间使用合适的问候语（上午好/下午好/晚上好），不要固定说早安。\r\n\r\n" +
        "【格式要求】\r\n直接输出纯文本，不要JSON，不要Markdown，不要序号，不要标题。\r\n\r\n" +
        "【内容要求】\r\n第一句：根据当前时间问候 + 整体概况——总任务数、待处理数、已完成数。\r\n" +
        "接着：按项目逐一说明——每个项目完成率、进行中/待开始数、建议优先关注哪个任务。\r\n" +
        "然后：特别提醒——如有停滞任务或超过3天未关注的任务。\r\n" +
        "最后：一句收尾——给用户今天一个小的行动建议。\r\n\r\n" +
        "【语气】\r\n- 温和直接，像了解你的老朋友在说话\r\n- 每句话控制在20-40字，适合朗读\r\n" +
        "- 不用感叹号堆砌，该鼓励时带一句温度\r\n- 说到具体任务时，直接称呼任务名称，不说\"ID X\"\r\n\r\n" +
        "【任务数据】\r\n" + summaryText;

    /// <summary>
    /// This is shared scenario guidance for ReplyAsync. Scenario 9 tells the model to propose CLI
    /// lines without the taskboard prefix, and the cli action in the parsers uses the same format.
    /// </summary>
    private static string BuildScenarioPrompt() =>
        "【场景识别与回答策略】\r\n" +
        "判断用户提问属于以下哪个场景，按对应策略回答：\r\n\r\n" +
        "场景1 — 早安/开场：\r\n触发词：早、早安、hello、hi、G、在吗\r\n→ 先问候，再主动汇报今日任务概览，最后推荐1个优先任务\r\n\r\n" +
        "场景2 — 任务总览：\r\n触发词：看看、有什么、今天、任务、有哪些\r\n→ 先说整体数据，再按项目逐一说明，最后建议先做什么\r\n\r\n" +
        "场景3 — 具体项目：\r\n触发词：【项目名】项目、查一下【项目名】\r\n→ 只说该项目的数据和建议，不汇报其他项目\r\n\r\n" +
        "场景4 — 拖延/停滞：\r\n触发词：拖延、停滞、没做、忘了\r\n→ 先点出停滞任务数量和最久未关注的任务，再问是否需要调整\r\n\r\n" +
        "场景5 — 优先级筛选：\r\n触发词：P0、P1、P2、P3、优先级、高优、紧急\r\n" +
        "→ 从任务清单中筛选出匹配优先级等级的任务。\r\n" +
        "→ 注意：清单中优先级字段的格式为\"优先级P0\"、\"优先级P1\"等，看\"优先级P\"后面的数字，P0是最高级，P1次之。\r\n" +
        "→ 列出符合条件的任务名称、状态、项目和未关注天数。\r\n" +
        "→ 如果没有匹配的任务，直接说\"当前没有{用户问的级别}级任务\"\r\n\r\n" +
        "场景5b — 优先级建议：\r\n触发词：先做、该做、推荐、做什么\r\n→ 按P0→P1→最久未关注排序，推荐最多3个\r\n\r\n" +
        "场景6 — 完成确认：\r\n触发词：做完了、完成了、打卡、搞定了\r\n→ 确认完成，顺势推荐下一个可做的任务\r\n\r\n" +
        "场景7 — 进度对比：\r\n触发词：这周、最近、这个月、进展\r\n→ 汇报已完成vs待处理，对比上次的变化\r\n\r\n" +
        "场景8 — 情绪回应：\r\n触发词：不想做、好累、没动力、烦躁、没状态\r\n→ 先共情一句，再给一个最小的行动建议（只做1件5分钟的事）\r\n\r\n" +
        "场景9 — 新建/修改/批量操作：\r\n" +
        "触发词：加、添加、新建、改成、改一下、删掉、归档、恢复、全部、所有、批量、每个\r\n" +
        "→ 从完整任务清单中找到具体任务ID，提出具体的 CLI 操作命令列表。\r\n" +
        "→ 每个命令一行，格式为命令行参数（不含 taskboard 前缀）。\r\n" +
        "→ 可用命令：add/status/priority/checkin/edit/delete/archive/restore\r\n" +
        "→ 关键规则：\r\n" +
        "  · add：--name 名称 [--project 项目] [--priority P0-P3] [--status 待开始|进行中|已完成|已停滞] [--date 日期]\r\n" +
        "  · edit：--id ID [--name 新名] [--project 新项目] [--priority P0-P3] [--status 新状态] [--date 日期] [--previous-step 上一步] [--next-step 下一步]\r\n" +
        "  · status：--id ID --value 待开始|进行中|已完成|已停滞\r\n" +
        "  · priority：--id ID --value P0|P1|P2|P3\r\n" +
        "  · checkin：--id ID\r\n" +
        "  · delete：--id ID（危险，需提醒用户确认）\r\n" +
        "  · archive：--id ID\r\n" +
        "  · restore：--id ID\r\n" +
        "→ 批量操作的输出格式：用一个代码块包裹所有命令，每行一条。\r\n\r\n" +
        "场景10 — 其他：\r\n→ 先用数据回答，再给建议\r\n\r\n" +
        "【上下文理解规则】\r\n" +
        "- 你必须结合上方【多轮对话上下文】理解用户当前意图，不要把它当成独立的新问题\r\n" +
        "- 如果用户说「执行」「确认」「好」「就这样」「可以」，默认是对你最近一次提出的方案/建议的确认，直接执行，不要反问「你要执行什么」\r\n" +
        "- 不要要求用户重复已经说过的话；如果上下文里已经有信息，直接用它\r\n\r\n" +
        "【回答通用规则】\r\n" +
        "- 回复内容中永远不要以「任务管家：」开头，不要在句中自称「任务管家」\r\n" +
        "- 不超过6句话\r\n" +
        "- 第一句直接回应，不说开场白\r\n" +
        "- 涉及数据先说结果再说建议\r\n" +
        "- 不说根据任务摘要显示这种套话\r\n" +
        "- 必须从完整任务清单中逐条核对数据，不要依赖训练数据中的假设\r\n" +
        "- 用户问有哪些XX任务时，逐条扫描清单的每一行，列出符合条件的任务名称、优先级、状态、项目\r\n" +
        "- 回答中引用的每条任务信息必须在清单中有对应行，找不到对应就是编造\r\n" +
        "- 如果筛选结果为空，直接说当前没有符合条件的任务，不要换条件凑答案";

    /// <summary>
    /// Builds one context string and sends the recorded turns as a separate history list. userText
    /// itself reaches the model only if it was already added to _history, because userText is
    /// otherwise used only for the local reply.
    /// </summary>
    public async Task<string> ReplyAsync(string userText, IEnumerable<TaskItem> scopeTasks)
    {
        var tasks = scopeTasks.ToList();
        var summary = _briefing.BuildSummary(tasks);
        // The local reply is computed even when the LLM will answer, so it is ready for the
        // unconfigured, blank and exception paths.
        var fallback = BuildLocalReply(userText, summary);
        if (!_llm.IsConfigured) return fallback;

        var sb = new StringBuilder();
        // The order is memory context, then time, task summary and list, scenario rules, and the
        // header for the history that follows.
        sb.AppendLine(_memory.LoadPromptContext());
        sb.AppendLine();
        sb.AppendLine($"当前时间：{GetTimeDescription()}。请根据当前时间使用合适的问候语（上午好/下午好/晚上好），不要固定说一种。");
        sb.AppendLine();
        sb.AppendLine("【当前任务摘要】");
        sb.AppendLine(BuildSummaryText(summary));
        sb.AppendLine(BuildDetailedTaskList(tasks));
        sb.AppendLine();
        sb.AppendLine(BuildScenarioPrompt());
        sb.AppendLine();
        sb.AppendLine("【多轮对话上下文】");
        sb.AppendLine("下面是你和用户的最近对话记录。回答时必须结合上下文理解用户意图，不要要求用户重复已经说过的话。");

        // 将最近几轮对话作为结构化历史传入
        var history = new List<(string Role, string Text)>();
        // Each entry is mapped to a chat role and keeps its speaker label inside the text. For
        // example, ("你", "好") becomes ("user", "你：好").
        foreach (var (r, t) in _history)
        {
            // Only the exact label "你" maps to user. Any other label, including an unexpected one,
            // is treated as assistant.
            var role = r == "你" ? "user" : "assistant";
            history.Add((role, $"{r}：{t}"));
        }
        try
        {
            // A reply that is not blank is returned as is, with no trimming or prefix removal.
            var reply = await _llm.AskAsync(sb.ToString(), history);
            return string.IsNullOrWhiteSpace(reply) ? fallback : reply;
        }
        catch (Exception ex)
        {
            LogService.Error($"任务管家回复失败：{ex.Message}");
            return fallback;
        }
    }

    // =====================================================================
    // 多轮对话历史管理
    // =====================================================================
    public void AddHistory(string role, string text)
    {
        // Blank text is ignored, so empty turns never use up history slots. Old entries are
        // dropped from the front: with 16 entries stored, adding a 17th removes the oldest, which
        // keeps the most recent 8 user-plus-assistant pairs.
        if (string.IsNullOrWhiteSpace(text)) return;
        _history.Add((role, text));
        // 只保留最近 MaxHistoryTurns 轮
        while (_history.Count > MaxHistoryTurns * 2)
            _history.RemoveAt(0);
    }

    /// <summary>
    /// Infers an action only from the recorded history, with no new user text, for when the user
    /// has just confirmed an earlier proposal. It returns null when the LLM is unconfigured, the
    /// scope is empty, or nothing usable comes back.
    /// </summary>
    public async Task<ExtractedAction?> TryExtractActionAsync(IEnumerable<TaskItem> scopeTasks)
    {
        var tasks = scopeTasks.ToList();
        if (!_llm.IsConfigured || tasks.Count == 0) return null;

        var histText = new StringBuilder();
        // The history is flattened to "label：text" lines, because this call passes a plain user
        // prompt rather than a structured history.
        foreach (var (r, t) in _history)
            histText.AppendLine($"{r}：{t}");

        var sysPrompt = "你是一个任务操作提取器。只输出JSON，不要多余文字。";
        var userPrompt = 
            $"你是一个任务操作提取器。用户说了确认词（执行/确认/好/可以/就这样），\r\n" +
            $"请从以上对话历史中分析：用户想要执行什么具体任务操作？\r\n\r\n" +
            $"【对话历史】\r\n{histText}\r\n" +
            $"【可执行的操作类型】\r\n" +
            $"- priority: 改优先级（value 为 P0/P1/P2/P3）\r\n" +
            $"- status: 改状态（value 为 待开始/进行中/已完成/已停滞）\r\n" +
            $"- date: 改日期（value 为 yyyy-MM-dd）\n" +
            $"- time: 改任务时间（value 为 HH:mm 或 全天）\n" +
            $"- project: 改项目（value 为项目名称，必须从任务清单中选取已有的项目名）\r\n" +
            $"- name: 改任务名称（value 为新名称）\r\n" +
            $"- checkin: 打卡/阅知一个任务\r\n" +
            $"- previousStep: 设置上一步内容（value 为上一步文字）。用户提到「上一步」「回顾」「之前做了什么」时使用\r\n" +
            $"- nextStep: 设置下一步内容（value 为下一步文字）。用户提到「下一步」「计划」「接下来」时使用\n" +
            $"- dailyPriority: 设置今日安排（value 只能为 未安排/今天必须完成/今天推进一步/有余力再做/今天不安排）\n" +
            $"- cli: CLI批量命令（value 为完整CLI指令字符串，多条命令用换行分隔。从用户对话历史中提取待执行的CLI命令，每行一条类似 --id 12 --priority P0 的完整命令。不需要 taskboard 前缀）\r\n" +
            $"- none: 没有可执行的操作\r\n\r\n" +
            $"【任务清单（供你匹配任务名称）】\r\n{BuildDetailedTaskList(tasks)}\r\n\r\n" +
            $"【输出格式】\r\n" +
            $"请只输出一行纯JSON，不要任何其他文字。格式：\r\n" +
            $"{{\"action\":\"操作的action字符串\",\"taskName\":\"任务名称\",\"value\":\"新值\"}}\r\n" +
            $"如果无可执行操作：{{\"action\":\"none\"}}";

        try
        {
            var text = await _llm.AskAsync(sysPrompt, userPrompt);
            if (string.IsNullOrWhiteSpace(text)) return null;

            // The JSON is cut from the first '{' to the last '}', so text around it is tolerated.
            // For example, 好的{"action":"none"}。 yields {"action":"none"}.
            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            if (start < 0 || end <= start) return null;

            // The range end is exclusive, hence end + 1 to keep the closing brace.
            var json = text[start..(end + 1)];
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // GetProperty throws when "action" is missing, and GetString throws when it is not a
            // string or null. Both cases land in the catch block and return null.
            var actionValue = root.GetProperty("action").GetString();
            if (actionValue == "none") return null;

            // A JSON null action becomes an empty string. A missing or null taskName or value also
            // becomes an empty string, so callers never see null fields.
            return new ExtractedAction
            {
                Action = actionValue ?? "",
                TaskName = root.TryGetProperty("taskName", out var tn) ? tn.GetString() ?? "" : "",
                Value = root.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "",
            };
        }
        catch
        {
            // Parse errors and LLM exceptions are both swallowed here without logging.
            return null;
        }
    }

    /// <summary>
    /// Works like TryExtractActionAsync but adds the current userText, and its prompt requires
    /// "none" when no real task can be identified. It also logs the raw reply, the extracted JSON
    /// and the action.
    /// </summary>
    public async Task<ExtractedAction?> TryParseActionAsync(string userText, IEnumerable<TaskItem> scopeTasks)
    {
        var tasks = scopeTasks.ToList();
        if (!_llm.IsConfigured || tasks.Count == 0) return null;

        var histText = new StringBuilder();
        foreach (var (r, t) in _history)
            histText.AppendLine($"{r}：{t}");

        var sysPrompt = "你是一个任务操作解析器。只输出JSON，不要多余文字。";
        var userPrompt = 
            $"你是一个任务操作解析器。分析用户输入中是否包含任务操作意图。\r\n\r\n" +
            $"【对话历史】\r\n{histText}\r\n\r\n" +
            $"【用户输入】\r\n{userText}\r\n\r\n" +
            $"【关键规则】\r\n" +
            $"- 如果用户输入里没明确说任务名，必须结合【对话历史】推断他指的是哪个任务。\r\n" +
            $"- 如果历史和清单里都无法确定任务，action 必须是 none。\r\n" +
            $"- 不要编造任务名，必须从【任务清单】中真实存在的任务名里选取。\r\n\r\n" +
            $"【可执行的操作类型】\r\n" +
            $"- priority: 改优先级（value 为 P0/P1/P2/P3）\r\n" +
            $"- status: 改状态（value 为 待开始/进行中/已完成/已停滞）\r\n" +
            $"- date: 改日期（value 为 yyyy-MM-dd）\n" +
            $"- time: 改任务时间（value 为 HH:mm 或 全天）\n" +
            $"- project: 改项目（value 为项目名称，必须从任务清单中选取已有的项目名）\r\n" +
            $"- name: 改任务名称（value 为新名称）\r\n" +
            $"- checkin: 打卡/阅知一个任务\r\n" +
            $"- previousStep: 设置上一步内容（value 为上一步文字）。用户提到「上一步」「回顾」「之前做了什么」时使用\r\n" +
            $"- nextStep: 设置下一步内容（value 为下一步文字）。用户提到「下一步」「计划」「接下来」时使用\n" +
            $"- dailyPriority: 设置今日安排（value 只能为 未安排/今天必须完成/今天推进一步/有余力再做/今天不安排）\n" +
            $"- cli: CLI批量命令（value 为完整CLI指令字符串，多条命令用换行分隔，执行add/edit/status/priority/checkin/delete/archive/restore，每条都是完整合法的命令行参数）\r\n" +
            $"- none: 没有可执行的操作（如果只是查询、问候、闲聊等）\r\n\r\n" +
            $"【任务清单（供你匹配任务名称）】\r\n{BuildDetailedTaskList(tasks)}\r\n\r\n" +
            $"【CLI命令参考】\r\n" +
            $"add 后面接 --name 名称 --project 项目 --priority P0-P3 --status 待开始|进行中|已完成|已停滞 --date yyyy-MM-dd\r\n" +
            $"edit 后面接 --id ID --name 新名 --project 新项目 --priority P0-P3 --status 新状态 --date yyyy-MM-dd [--previous-step 上一步] [--next-step 下一步]\n" +
            $"设置今日安排时直接返回 dailyPriority，不要转换成长期优先级；“未安排”表示清除当天安排。\n" +
            $"status 后面接 --id ID --value 待开始|进行中|已完成|已停滞\r\n" +
            $"priority 后面接 --id ID --value P0|P1|P2|P3\r\n" +
            $"checkin 后面接 --id ID\r\n" +
            $"delete 后面接 --id ID\r\n" +
            $"archive 后面接 --id ID\r\n" +
            $"restore 后面接 --id ID\r\n\r\n" +
            $"【输出格式】\r\n\r\n" +
            $"只输出一行纯JSON，不要任何其他文字：\r\n" +
            $"{{\"action\":\"操作的action字符串\",\"taskName\":\"任务名称\",\"value\":\"新值\"}}\r\n" +
            $"如果未包含可执行操作：{{\"action\":\"none\"}}";

        try
        {
            var text = await _llm.AskAsync(sysPrompt, userPrompt);
            // The raw reply is logged before the blank check, so null and empty answers still
            // leave a trace.
            LogService.Info($"[TryParseActionAsync] LLM原始返回：{text ?? "null"}");
            if (string.IsNullOrWhiteSpace(text)) return null;

            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            if (start < 0 || end <= start) { LogService.Warn("[TryParseActionAsync] 未找到JSON花括号"); return null; }

            var json = text[start..(end + 1)];
            LogService.Info($"[TryParseActionAsync] 提取的JSON：{json}");
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Only the exact string "none" means no action. Any other value, including an empty
            // one, is returned for the caller to handle.
            var actionValue = root.GetProperty("action").GetString();
            LogService.Info($"[TryParseActionAsync] 解析结果：action={actionValue}");
            if (actionValue == "none") return null;

            return new ExtractedAction
            {
                Action = actionValue ?? "",
                TaskName = root.TryGetProperty("taskName", out var tn) ? tn.GetString() ?? "" : "",
                Value = root.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "",
            };
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// The checks run in a fixed order: an empty scope first, then the 拖延 and 停滞 keywords, then a
    /// suggestion from the first project in the summary.
    /// </summary>
    private static string BuildLocalReply(string userText, TaskScopeSummary summary)
    {
        if (summary.Total == 0)
            return "当前筛选范围没有任务。你可以先切换日期或项目，或者新建任务。";
        // Keyword matching is a plain substring test. For example, "我有点拖延" takes this branch even
        // when the summary is otherwise busy.
        if (userText.Contains("拖延") || userText.Contains("停滞"))
            return summary.Stalled <= 0
                ? "当前没有停滞任务。可以优先推进进行中和高优先级任务。"
                : $"当前有 {summary.Stalled} 个停滞任务。建议先从 P0/P1 或最久未关注的任务开始处理。";
        // With no project entries, the reply falls back to the counts alone. Otherwise it names
        // that project's suggested task.
        var project = summary.Projects.FirstOrDefault();
        return project == null
            ? $"当前共有 {summary.Total} 个任务，待处理 {summary.Active} 个，已完成 {summary.Done} 个。"
            : $"当前共有 {summary.Total} 个任务，待处理 {summary.Active} 个。建议先看「{project.Name}」项目中的「{project.SuggestedTaskName}」。";
    }

    // =====================================================================
    // 提示词构建（模块化）
    // =====================================================================

    private static string GetTimeDescription()
    {
        // The hour is bucketed as follows: 5 to 11 gives morning with the hour, 12 and 13 give
        // noon, 14 to 17 give afternoon, and 18 to 21 give evening. Everything from 22 through 4
        // falls into the default late-night label, so 3 o'clock yields "深夜".
        var h = DateTime.Now.Hour;
        return h switch
        {
            >= 5 and < 12 => $"上午 {h} 点",
            >= 12 and < 14 => "中午",
            >= 14 and < 18 => $"下午 {h} 点",
            >= 18 and < 22 => $"晚上 {h} 点",
            _           => "深夜",
        };
    }

    private static string BuildSummaryText(TaskScopeSummary summary)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"总任务：{summary.Total}，待处理：{summary.Active}，已完成：{summary.Done}，高优先级：{summary.HighPriority}，停滞：{summary.Stalled}");
        // Each project line includes its suggested task ID and name. DoneRate is printed without
        // decimals, so 66.7 appears as 67%.
        foreach (var p in summary.Projects)
            sb.AppendLine($"- {p.Name}: {p.Done}/{p.Total} 完成，完成率 {p.DoneRate:0}%，进行中 {p.Progress}，待开始 {p.Pending}，停滞 {p.Stalled}，建议关注任务ID {p.SuggestedTaskId}：{p.SuggestedTaskName}");
        return sb.ToString();
    }

    /// <summary>
    /// 构建优先级标签：返回人类可读的等级文字
    /// </summary>
    private static string GetPriorityClass(string priority) => priority switch
    {
        "🔴P0" => "P0",
        "🟠P1" => "P1",
        "🟡P2" => "P2",
        "⚪P3" => "P3",
        _ => "P?",
    };

    /// <summary>
    /// 构建优先级排序权重（数字越小优先级越高）
    /// </summary>
    private static int GetPriorityOrder(string priority) => priority switch
    {
        "🔴P0" => 0,
        "🟠P1" => 1,
        "🟡P2" => 2,
        "⚪P3" => 3,
        _ => 4,
    };

    /// <summary>
    /// Tasks are sorted by priority weight and then by Id, so ties keep a stable order. Any
    /// priority string outside the four emoji forms gets weight 4 and sorts last, labelled "P?".
    /// </summary>
    private static string BuildDetailedTaskList(IEnumerable<TaskItem> tasks)
    {
        var sorted = tasks
            .OrderBy(t => GetPriorityOrder(t.Priority))
            .ThenBy(t => t.Id)
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine("【完整任务清单】");
        foreach (var t in sorted)
        {
            // Optional tags are added only when they carry information. A zero unattended count,
            // blank steps, no carryovers or a blank date leave nothing in the line.
            var unattended = t.UnattendedDays > 0 ? $"，{t.UnattendedDays}天未关注" : "";
            var prev = !string.IsNullOrWhiteSpace(t.PreviousStep) ? $" [上一步:{t.PreviousStep}]" : "";
            var next = !string.IsNullOrWhiteSpace(t.NextStep) ? $" [下一步:{t.NextStep}]" : "";
            var carry = t.CarryoverHistory.Count > 0 ? $"，已顺延{t.CarryoverHistory.Count}次" : "";
            var dateTag = !string.IsNullOrWhiteSpace(t.CurrentDate) ? $"，日期{t.CurrentDate}" : "";
            // A blank TaskTime is written as all-day rather than omitted, matching the "全天" value
            // offered for the time action.
            var timeTag = string.IsNullOrWhiteSpace(t.TaskTime) ? "，时间全天" : $"，时间{t.TaskTime}";
            var priority = GetPriorityClass(t.Priority);
            // The line reads like "ID 7 | 优先级P1 | 进行中 | 项目「X」 | name…". The scenario prompt tells
            // the model to read the number after "优先级P", which depends on this exact format.
            sb.AppendLine($"  ID {t.Id} | 优先级{priority} | {t.Status} | 项目「{t.Project}」 | {t.Name}{dateTag}{timeTag}{unattended}{carry}{prev}{next}");
        }
        return sb.ToString();
    }
}
