namespace VelveNo.Models.DTO;

/// <summary>
/// The match record the agent and the API exchange (see <c>Mapping.MatchMapping</c>). Id is the
/// server's key, 0 while the match has none; the nullable fields stay null when not captured.
/// </summary>
public class MatchDto
{
    public int Id { get; set; }
    public Guid MatchGuid { get; set; }
    public DateTime StartTime { get; set; }
    public int UserId { get; set; }
    public string? Game { get; set; }
    public string? LobbyType { get; set; }
    public int? StartingSr { get; set; }
    public int? EndingSr { get; set; }
    public string? MapName { get; set; }
    public string? GameMode { get; set; }
    public string? ModeId { get; set; }
    public string? ModeVariant { get; set; }
    /// <summary>Null when the sender said nothing about hardcore (older agents).</summary>
    public bool? IsHardcore { get; set; }
    public string? PrivateGameCode { get; set; }
    public bool? EndedByHost { get; set; }
    public int? LobbyBots { get; set; }
    public string? MatchResult { get; set; }
    public string? ExternalMatchId { get; set; }
    public long? FirstFrameTimestampWgc { get; set; }
    public long? FirstFrameTimestampController { get; set; }
    public string? InputType { get; set; }
    public string? ControllerName { get; set; }
    public int? DurationMs { get; set; }
    public int? TeamScore { get; set; }
    public int? OpposingTeamScore { get; set; }
    public string? RecordingSettingsJson { get; set; }
    public string? TelemetryJson { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    /// <summary>The file roles the server still wants uploaded; sent by the server only.</summary>
    public List<string>? PendingUploadRoles { get; set; }
    public string? VideoUrl { get; set; }
    public string? InputDataUrl { get; set; }
    public Dictionary<string, InsightAvailabilityEntryDto>? AvailableInsights { get; set; }
}

/// <summary>One file of a match as the stats pages list it, local and remote side by side.</summary>
public class MatchFileInfo
{
    public string Role { get; set; } = string.Empty;
    public string? LocalPath { get; set; }
    public string? RemoteUrl { get; set; }
    public bool HasLocal { get; set; }
    public bool HasRemote { get; set; }
    public bool IsUploaded { get; set; }
    public long? SizeBytes { get; set; }
    public int? DurationMs { get; set; }
}
