/*
 * Data for a roundtable session: ordered participants, each tied to a provider and model, post
 * messages round by round, and the session can end with a summary of findings, differing views,
 * options, questions and next steps. ModelProviderStatus reports whether each provider is
 * configured and available.
 */
using System.Text.Json.Serialization;

namespace TaskBoard.Models;

/// <summary>
/// Written to and read from JSON as the member name, such as "Running", not as a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RoundtableStatus { Draft, Running, Paused, Summarizing, Completed }

/// <summary>一场圆桌：议题、席位、逐轮发言与纪要。</summary>
public sealed class RoundtableSession
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, so each new session gets a fresh id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DiaryId { get; set; } = "";
    public string Topic { get; set; } = "";
    public string ContextScope { get; set; } = "";
    public string Goal { get; set; } = "";
    public List<RoundtableParticipant> Participants { get; set; } = [];
    public List<RoundtableMessage> Messages { get; set; } = [];
    public RoundtableStatus Status { get; set; }
    public int CurrentRound { get; set; }
    public RoundtableSummary? Summary { get; set; }
    /// <summary>
    /// Set to local time at construction; a stored value replaces it on deserialization.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Stays at DateTime.MinValue until code sets it.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}

public sealed class RoundtableParticipant
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Role { get; set; } = "";
    public string Provider { get; set; } = "deepseek";
    public string Model { get; set; } = "";
    public int Order { get; set; }
    public bool Enabled { get; set; } = true;
}

public sealed class RoundtableMessage
{
    public string ParticipantId { get; set; } = "";
    public string Role { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public int Round { get; set; }
    /// <summary>running、completed 或 failed。</summary>
    public string Status { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class RoundtableSummary
{
    public List<string> SharedFindings { get; set; } = [];
    public List<string> DifferentViews { get; set; } = [];
    public List<string> Options { get; set; } = [];
    public List<string> Questions { get; set; } = [];
    public List<string> NextSteps { get; set; } = [];
}

public sealed class ModelProviderStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Configured { get; set; }
    public bool Available { get; set; }
    public string DefaultModel { get; set; } = "";
}
