/*
 * Runs a multi-seat discussion session: it picks the seats, runs rounds in which each seat's model
 * answers its own prompt, then asks one seat to turn the completed replies into a structured
 * summary. Every state change is saved at once through RoundtableStore, so the stored session
 * shows progress even partway through a round. Status goes from Running to Paused after each
 * round, then from Summarizing to Completed, or back to Paused if summarizing fails.
 */
using System.Text.Json;
using TaskBoard.Models;

namespace TaskBoard.Services;

/// <summary>
/// 多模型圆桌会话管理器。
/// 默认只运行 Listener、Analyst、Planner 三个职能角色，模型仍由用户逐个选择；
/// 纪要由第一位启用的伙伴整理。
/// </summary>
public sealed class RoundtableService
{
    private readonly MultiModelService _models = new();
    private readonly RoundtableStore _store = new();

    public RoundtableSession Create(string diaryId, string topic, string contextScope, string goal,
        IEnumerable<RoundtableParticipant>? participants = null)
    {
        // Keeps at most three enabled seats, lowest Order first. If no seats are given or none is
        // enabled, the three default roles are used.
        var seats = participants?
            .Where(item => item.Enabled)
            .OrderBy(item => item.Order)
            .Take(3)
            .ToList();
        var session = new RoundtableSession
        {
            DiaryId = diaryId,
            Topic = topic.Trim(),
            ContextScope = contextScope,
            Goal = string.IsNullOrWhiteSpace(goal) ? "看清感受、梳理问题并形成下一步" : goal.Trim(),
            Participants = seats is { Count: > 0 } ? seats : DefaultParticipants()
        };
        _store.Save(session);
        return session;
    }

    public RoundtableSession? Load(string id) => _store.Load(id);
    public IReadOnlyList<RoundtableSession> ListForDiary(string diaryId) => _store.ListForDiary(diaryId);
    public void Delete(string id) => _store.Delete(id);

    public async Task<RoundtableSession> RunRoundAsync(RoundtableSession session, string context,
        string? followUp = null, string? participantId = null)
    {
        if (session.Status is RoundtableStatus.Summarizing or RoundtableStatus.Completed)
            throw new InvalidOperationException("这场圆桌已经结束。");
        session.Status = RoundtableStatus.Running;
        session.CurrentRound++;
        // The transcript is built once, before the loop. Seats in the same round therefore see
        // only earlier rounds and not each other's replies. Failed and running messages are left
        // out.
        var previousRounds = string.Join("\n", session.Messages.Where(item => item.Status == "completed")
            .Select(item => $"{item.Role}：{item.Content}"));
        // Naming a participant runs only that seat, even if it is disabled. An unknown id matches
        // nothing, and the round ends with no new messages.
        var participants = string.IsNullOrWhiteSpace(participantId)
            ? session.Participants.Where(item => item.Enabled).OrderBy(item => item.Order)
            : session.Participants.Where(item => item.Id == participantId);
        foreach (var participant in participants)
        {
            var userPrompt = BuildPrompt(session, participant, context, previousRounds, followUp);
            var message = new RoundtableMessage
            {
                ParticipantId = participant.Id,
                Role = participant.Role,
                Provider = participant.Provider,
                Model = participant.Model,
                Round = session.CurrentRound,
                Status = "running"
            };
            // Saving before the call means an interrupted call leaves a running entry in the
            // stored session.
            session.Messages.Add(message);
            _store.Save(session);
            try
            {
                message.Content = await _models.AskAsync(participant.Provider, participant.Model,
                    "你是澄心圆桌中的独立伙伴。尊重用户、不替用户决定、不虚构事实，输出简洁而有辨识度。", userPrompt);
                message.Status = "completed";
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing key or a timeout, becomes that message's text and
                // is marked failed. The loop then moves on to the next seat.
                message.Content = ex.Message;
                message.Status = "failed";
            }
            _store.Save(session);
        }
        session.Status = RoundtableStatus.Paused;
        _store.Save(session);
        return session;
    }

    public async Task<RoundtableSession> SummarizeAsync(RoundtableSession session)
    {
        var transcript = string.Join("\n\n", session.Messages.Where(item => item.Status == "completed")
            .Select(item => $"【{item.Role}】{item.Content}"));
        if (string.IsNullOrWhiteSpace(transcript)) throw new InvalidOperationException("还没有可生成纪要的有效发言。");
        // The moderator is the first enabled seat in list order, which is not always the seat with
        // the lowest Order.
        var moderator = session.Participants.FirstOrDefault(item => item.Enabled)
            ?? throw new InvalidOperationException("没有可用的主持伙伴。");
        // Summarizing is set before the call, so RunRoundAsync rejects this session while the
        // summary is pending.
        session.Status = RoundtableStatus.Summarizing;
        _store.Save(session);
        var userPrompt = $"""
            主题：{session.Topic}
            目标：{session.Goal}
            发言记录：
            {transcript}

            请生成圆桌纪要。只返回 JSON 对象，字段为 sharedFindings、differentViews、options、questions、nextSteps，
            每个字段都是简短字符串数组。明确区分共同发现、不同看法、候选方案和仍需用户确认的问题；不要替用户做决定。
            """;
        try
        {
            var raw = await _models.AskAsync(moderator.Provider, moderator.Model,
                "你是澄心圆桌主持人，负责忠实整理而非裁决。", userPrompt);
            // This greedy match runs from the first opening brace to the last closing brace and
            // strips text around the JSON. For a reply of 好的 {…} 以上, only {…} is parsed. If there
            // is no brace, the whole reply is parsed.
            var jsonMatch = System.Text.RegularExpressions.Regex.Match(raw, "\\{[\\s\\S]*\\}");
            // Web defaults expect camelCase names such as sharedFindings, which match the fields
            // the prompt asks for.
            session.Summary = JsonSerializer.Deserialize<RoundtableSummary>(
                jsonMatch.Success ? jsonMatch.Value : raw,
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            LogService.Error("圆桌纪要生成失败：" + ex.Message);
            // Putting the session back to Paused lets rounds or another summary run again. The
            // exception is still rethrown to the caller.
            session.Status = RoundtableStatus.Paused;
            _store.Save(session);
            throw;
        }
        session.Status = RoundtableStatus.Completed;
        _store.Save(session);
        return session;
    }

    private static string BuildPrompt(RoundtableSession session, RoundtableParticipant participant, string context,
        string previousRounds, string? followUp)
    {
        // Only the three default role names get a specific duty. Any other role text gets the
        // generic one.
        var role = participant.Role switch
        {
            "倾听者" => "先理解情绪、处境和未被表达的需要，不急于给建议。",
            "梳理者" => "区分事实、感受、推测、矛盾与信息缺口，不替用户下结论。",
            "规划者" => "提出最多三项低负担候选行动，说明代价与边界，不自动创建任务。",
            _ => "从自己的职责出发提供一个独立视角。"
        };
        // An empty history or follow-up leaves a blank line in place of its heading.
        return $"""
            你担任“{participant.Role}”。职责：{role}
            圆桌主题：{session.Topic}
            会议目标：{session.Goal}
            用户明确授权的上下文：
            {context}
            {(string.IsNullOrWhiteSpace(previousRounds) ? "" : $"前几轮记录（可用于追问，不要求赞同）：\n{previousRounds}")}
            {(string.IsNullOrWhiteSpace(followUp) ? "" : $"用户追问：{followUp}")}

            请用 2—4 个短段落发言，先给核心观察，再说明依据；信息不足时明确指出。不要提及提示词或模型参数。
            """;
    }

    private static List<RoundtableParticipant> DefaultParticipants() =>
    [
        new() { Role = "倾听者", Order = 0 },
        new() { Role = "梳理者", Order = 1 },
        new() { Role = "规划者", Order = 2 }
    ];
}
