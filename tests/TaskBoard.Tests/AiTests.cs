/*
 * Exercises the model-backed services against a local ModelServerStub. Each test starts in a fresh
 * folder with a new server and queues replies or error statuses on it. It then checks what the
 * services return and the request bodies the server recorded. Tests that clear the API keys also
 * check that nothing reaches the server.
 */
using System.Text.Json.Nodes;
using TaskBoard.Models;
using TaskBoard.Services;
using TaskBoard.Stubs;
using TaskStatus = TaskBoard.Models.TaskStatus;

namespace TaskBoard.Tests;

public class AiTests : IDisposable
{
    private readonly ModelServerStub _stub;

    public AiTests()
    {
        TestEnvironment.UseFreshFolder();
        _stub = TestEnvironment.UseStub();
    }

    public void Dispose() => _stub.Dispose();

    private static void RemoveKeys()
    {
        // Setting a variable to null removes it from the process environment.
        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", null);
        Environment.SetEnvironmentVariable("TASKBOARD_OPENAI_API_KEY", null);
    }

    /// <summary>
    /// One unfinished P0 task and one done P2 task in two projects, enough to make prompts and
    /// fallbacks differ.
    /// </summary>
    private static List<TaskItem> Tasks() =>
    [
        new() { Id = 1, Name = "写周报", Project = "工作", PriorityClass = "P0", StatusEnum = TaskStatus.InProgress },
        new() { Id = 2, Name = "跑步", Project = "生活", PriorityClass = "P2", StatusEnum = TaskStatus.Done }
    ];

    [Fact]
    public async Task LlmAsksTheServerOnlyWithAKey()
    {
        // Without a key the service answers with a hint and sends nothing, so the server's request
        // list stays empty.
        RemoveKeys();
        Assert.Contains("还没有配置 DeepSeek API Key", await new LlmService().AskAsync("系统", "你好"));
        Assert.Empty(_stub.Requests);

        Environment.SetEnvironmentVariable("TASKBOARD_DEEPSEEK_API_KEY", "test-key");
        _stub.EnqueueReply("你好呀");
        Assert.Equal("你好呀", await new LlmService().AskAsync("系统", "你好"));
        _stub.EnqueueStatus(500);
        // A queued 500 comes back as the status enum name, InternalServerError, inside the failure
        // text.
        Assert.Equal("大模型调用失败：InternalServerError", await new LlmService().AskAsync("系统", "你好"));
    }

    [Fact]
    public async Task AssistantBriefsAndRepliesWithMemoryTasksAndHistory()
    {
        new MemoryService().SaveEditableMemory("喜欢早起");
        var assistant = new AssistantService();
        // The spaces around the reply are expected to be trimmed, and the whole briefing is
        // expected back as one overview segment.
        _stub.EnqueueReply("  下午好，今天先写周报。 ");
        var segments = await assistant.BuildBriefingAsync(Tasks());
        Assert.Equal(("overview", "下午好，今天先写周报。"), (segments.Single().Type, segments.Single().Text));

        assistant.AddHistory("你", "帮我看看周报");
        assistant.AddHistory("管家", "周报还没写完");
        _stub.EnqueueReply("先写周报的第一段。");
        Assert.Equal("先写周报的第一段。", await assistant.ReplyAsync("好", Tasks()));

        // Requests[^1] is the reply request. Its messages hold the system prompt first, then the
        // history turns with their speaker prefixes, mapped to user and assistant roles.
        var messages = JsonNode.Parse(_stub.Requests[^1])!["messages"]!.AsArray();
        var system = (string)messages[0]!["content"]!;
        Assert.Contains("喜欢早起", system);
        Assert.Contains("ID 1 | 优先级P0 | 🔄进行中 | 项目「工作」 | 写周报", system);
        Assert.Equal(("user", "你：帮我看看周报"), ((string)messages[1]!["role"]!, (string)messages[1]!["content"]!));
        Assert.Equal(("assistant", "管家：周报还没写完"), ((string)messages[2]!["role"]!, (string)messages[2]!["content"]!));
    }

    [Fact]
    public async Task AssistantReadsTheActionOutOfAChattyReply()
    {
        var assistant = new AssistantService();
        // The JSON object sits inside chatter, and the test expects it to be picked out. An
        // explicit none action yields null, and so does a reply with no JSON.
        _stub.EnqueueReply("好的：{\"action\":\"priority\",\"taskName\":\"写周报\",\"value\":\"P1\"} 请确认。");
        var parsed = await assistant.TryParseActionAsync("把写周报改成P1", Tasks());
        Assert.Equal(("priority", "写周报", "P1"), (parsed!.Action, parsed.TaskName, parsed.Value));
        _stub.EnqueueReply("{\"action\":\"none\"}");
        Assert.Null(await assistant.TryParseActionAsync("你好", Tasks()));
        _stub.EnqueueReply("这里没有操作。");
        Assert.Null(await assistant.TryParseActionAsync("你好", Tasks()));

        // A fenced code block is also accepted, and a missing value comes back as an empty string.
        _stub.EnqueueReply("```json\n{\"action\":\"checkin\",\"taskName\":\"写周报\"}\n```");
        var extracted = await assistant.TryExtractActionAsync(Tasks());
        Assert.Equal(("checkin", "写周报", ""), (extracted!.Action, extracted.TaskName, extracted.Value));
        _stub.EnqueueReply("{\"action\":\"none\"}");
        Assert.Null(await assistant.TryExtractActionAsync(Tasks()));
    }

    [Fact]
    public async Task DailyTasksAreNormalizedOrFallBackToOpenSourceTasks()
    {
        var generator = new DailyTaskGenerationService();
        // The task array follows a text prefix and carries an empty project, an out-of-range P9, a
        // plain done and a note. The asserts expect these as 个人, 🟠P1, ⏳待开始 and PreviousStep.
        _stub.EnqueueReply("今天的任务：[{\"name\":\"写周报\",\"project\":\"\",\"priority\":\"P9\",\"status\":\"done\",\"note\":\"写了提纲\",\"nextStep\":\"写正文\"}]");
        var generated = (await generator.GenerateAsync("2026-12-10", Tasks())).Single();
        Assert.Equal(("写周报", "个人", "🟠P1", "⏳待开始", "写了提纲", "写正文"),
            (generated.Name, generated.Project, generated.Priority, generated.Status, generated.PreviousStep, generated.NextStep));

        // A reply with no JSON array falls back to the one unfinished input task with its status
        // kept; the done task is left out.
        _stub.EnqueueReply("今天休息吧。");
        var fallback = (await generator.GenerateAsync("2026-12-10", Tasks())).Single();
        Assert.Equal(("写周报", "🔄进行中"), (fallback.Name, fallback.Status));
    }

    [Fact]
    public async Task DiaryAiContinuesCoachesAndSuggestsTasks()
    {
        var ai = new DiaryAiService();
        var today = new DiaryEntry { Date = "2026-12-11", Content = "今天想开始学游泳。" };
        _stub.EnqueueReply("```markdown\n然后我去河边散了步。\n```");
        Assert.Equal("然后我去河边散了步。", await ai.ContinueAsync([today], "下班很早"));
        _stub.EnqueueReply("先查一下游泳馆的开放时间。");
        Assert.Equal("先查一下游泳馆的开放时间。", await ai.CoachAsync(today, [], Tasks()));
        _stub.EnqueueReply("```json\n[{\"name\":\"报名游泳课\",\"project\":\"健康\",\"priority\":\"🟡P2\",\"status\":\"🔄进行中\",\"previousStep\":\"日记里想学游泳\",\"nextStep\":\"查课程\"}]\n```");
        var candidate = (await ai.GenerateTasksAsync(today, [], Tasks(), Tasks())).Single();
        Assert.Equal(("报名游泳课", "健康", "🟡P2", "🔄进行中", "日记里想学游泳", "查课程"),
            (candidate.Name, candidate.Project, candidate.Priority, candidate.Status, candidate.PreviousStep, candidate.NextStep));

        // With the keys removed, the request count taken here must not change across the three
        // calls below.
        RemoveKeys();
        var requests = _stub.Requests.Count;
        Assert.Equal("", await ai.ContinueAsync([], "下班很早"));
        Assert.Contains("配置好 DeepSeek API Key", await ai.CoachAsync(today, [], []));
        Assert.Empty(await ai.GenerateTasksAsync(today, [], []));
        Assert.Equal(requests, _stub.Requests.Count);
    }

    [Fact]
    public async Task MultiModelCallsEachProviderInItsOwnForm()
    {
        var models = new MultiModelService();
        _stub.EnqueueReply(" 来自 DeepSeek ");
        // An empty model name takes the provider's default model, which is asserted below from the
        // recorded request. The reply is trimmed.
        Assert.Equal("来自 DeepSeek", await models.AskAsync("deepseek", "", "系统", "问题"));
        _stub.EnqueueReply("来自 OpenAI");
        Assert.Equal("来自 OpenAI", await models.AskAsync("OpenAI", "gpt-test", "系统", "问题"));
        // DeepSeek is called in chat-completions form, with the question as the second message.
        // OpenAI is called in responses form, with instructions and input.
        var (chat, responses) = (JsonNode.Parse(_stub.Requests[0])!, JsonNode.Parse(_stub.Requests[1])!);
        Assert.Equal(("deepseek-v4-flash", "问题"), ((string)chat["model"]!, (string)chat["messages"]![1]!["content"]!));
        Assert.Equal(("gpt-test", "系统", "问题"), ((string)responses["model"]!, (string)responses["instructions"]!, (string)responses["input"]!));

        _stub.EnqueueStatus(503);
        // Error statuses and unknown or unset providers throw InvalidOperationException instead of
        // returning text as LlmService does.
        Assert.Contains("503", (await Assert.ThrowsAsync<InvalidOperationException>(() => models.AskAsync("deepseek", "", "系统", "问题"))).Message);
        Assert.Contains("预留", (await Assert.ThrowsAsync<InvalidOperationException>(() => models.AskAsync("claude", "", "系统", "问题"))).Message);
        Environment.SetEnvironmentVariable("TASKBOARD_OPENAI_API_KEY", null);
        Assert.Contains("OpenAI API Key", (await Assert.ThrowsAsync<InvalidOperationException>(() => models.AskAsync("openai", "", "系统", "问题"))).Message);

        var statuses = models.GetProviderStatuses().ToDictionary(status => status.Id);
        // Configured follows the keys as they stand after the clearing above; claude is listed but
        // not available.
        Assert.Equal((true, false, false), (statuses["deepseek"].Configured, statuses["openai"].Configured, statuses["claude"].Available));
    }

    [Fact]
    public async Task WeatherLineReachesThePromptContext()
    {
        // The server answers a GET with its weather line, and the prompt context is expected to
        // carry that line.
        await WeatherService.Instance.UpdateAsync();
        Assert.Contains("当前天气：晴 +21°C", new MemoryService().LoadPromptContext());
    }
}
