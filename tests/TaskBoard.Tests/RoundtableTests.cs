/*
 * Runs RoundtableService against the local ModelServerStub. The constructor points the data paths
 * at a fresh folder and starts the stub on a free port before it builds the service, and the stub
 * is disposed after each test. The tests cover creating a session, running rounds, summarizing,
 * listing by diary and deleting, and they check both the returned session and the copy reloaded by
 * Load.
 */
using TaskBoard.Models;
using TaskBoard.Services;
using TaskBoard.Stubs;

namespace TaskBoard.Tests;

public class RoundtableTests : IDisposable
{
    private readonly ModelServerStub _stub;
    private readonly RoundtableService _roundtables;

    public RoundtableTests()
    {
        // This order matters: the folder and server settings go into environment variables that
        // RoundtableService picks up only when it is created afterwards.
        TestEnvironment.UseFreshFolder();
        _stub = TestEnvironment.UseStub();
        _roundtables = new RoundtableService();
    }

    public void Dispose() => _stub.Dispose();

    [Fact]
    public async Task DefaultSeatsSpeakThenTheSummaryClosesTheSession()
    {
        // No seat list is passed, so the three default roles are expected in this order.
        var session = _roundtables.Create("diary-1", " 要不要换工作 ", "currentDiary", "");
        Assert.Equal(["倾听者", "梳理者", "规划者"], _roundtables.Load(session.Id)!.Participants.Select(seat => seat.Role));

        session = await _roundtables.RunRoundAsync(session, "最近加班很多");
        Assert.Equal(RoundtableStatus.Paused, session.Status);
        // A single round leaves every seat's message completed and tagged as round 1.
        Assert.All(session.Messages, message => Assert.Equal(("completed", 1), (message.Status, message.Round)));
        Assert.Equal(3, session.Messages.Count);
        Assert.Contains("最近加班很多", session.Messages[0].Content);

        // The queued reply wraps the JSON in surrounding prose, so the summary must be found
        // inside the text and not parsed as the whole reply.
        _stub.EnqueueReply("纪要：{\"sharedFindings\":[\"都觉得累\"],\"differentViews\":[],\"options\":[\"先休假\"],\"questions\":[\"收入够吗\"],\"nextSteps\":[\"周末休息\"]} 以上。");
        session = await _roundtables.SummarizeAsync(session);
        var saved = _roundtables.Load(session.Id)!;
        Assert.Equal((RoundtableStatus.Completed, "都觉得累", "周末休息"), (saved.Status, saved.Summary!.SharedFindings.Single(), saved.Summary.NextSteps.Single()));
        // A completed session refuses further rounds with an InvalidOperationException whose
        // message contains "结束".
        Assert.Contains("结束", (await Assert.ThrowsAsync<InvalidOperationException>(() => _roundtables.RunRoundAsync(saved, ""))).Message);

        Assert.Single(_roundtables.ListForDiary("diary-1"));
        _roundtables.Delete(session.Id);
        Assert.Empty(_roundtables.ListForDiary("diary-1"));
    }

    [Fact]
    public async Task AReservedProviderFailsItsSeatOnly()
    {
        // The seats are given out of order. The messages come back sorted by Order, and the
        // disabled seat produces none.
        var session = _roundtables.Create("diary-2", "周末安排", "currentDiary", "放松",
        [
            new() { Role = "挑战者", Provider = "claude", Order = 1 },
            new() { Role = "倾听者", Order = 0 },
            new() { Role = "旁听", Order = 2, Enabled = false }
        ]);

        session = await _roundtables.RunRoundAsync(session, "想出去走走");
        // The seat using the "claude" provider fails and its message mentions "预留", while the
        // other seat still completes.
        Assert.Equal([("倾听者", "completed"), ("挑战者", "failed")], session.Messages.Select(message => (message.Role, message.Status)));
        Assert.Contains("预留", session.Messages[1].Content);
    }

    [Fact]
    public async Task NoCompletedSpeechRefusesASummary()
    {
        var session = _roundtables.Create("diary-3", "议题", "currentDiary", "");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _roundtables.SummarizeAsync(session));
        Assert.Contains("还没有可生成纪要的有效发言", error.Message);
        // The refusal happens before any request reaches the model server.
        Assert.Empty(_stub.Requests);
    }
}
