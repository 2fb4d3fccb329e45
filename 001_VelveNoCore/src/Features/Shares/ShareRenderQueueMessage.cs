/*
 * Holds the data shapes for rendering a share video: the queued render request, the timing
 * constants around that queue, and the webhook body that reports the outcome of a rendition
 * attempt.
 */
using System.Text.Json.Serialization;

namespace VelveNo.Core.Features.Shares;
public sealed class ShareRenderQueueMessage {
    /// <summary>
    /// 120,000 ms, which is two minutes.
    /// </summary>
    public const int MaxClipRangeMs = 120_000;
    public int SchemaVersion { get; init; } = 4;
    public Guid SharePublicId { get; init; }
    public Guid MatchGuid { get; init; }
    public Guid AttemptId { get; init; }
    public string SourceKind { get; init; } = "match";
    /// <summary>
    /// StartMs and EndMs are left out of the serialized JSON when null, rather than written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StartMs { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndMs { get; init; }
    public string PlayerHandle { get; init; } = null!;
    public bool IncludeAudio { get; init; }
    public int ReelEndCardMs { get; init; }
    public bool ShowWatermark { get; init; } = true;
    public string Game { get; init; } = string.Empty;
    public DateTime RequestedAtUtc { get; init; }
    public IReadOnlyDictionary<string, string> Blobs { get; init; } = new Dictionary<string, string>();
    public string OutputKeyPrefix { get; init; } = string.Empty;
    /// <summary>
    /// The default is 500,000,000 bytes.
    /// </summary>
    public long MaxOutputBytes { get; init; } = 500_000_000L;
}
public static class ShareRenderTiming {
    /// <summary>
    /// StuckPendingAfter is 60 minutes and RenderAllowance is 30 minutes.
    /// </summary>
    public static readonly TimeSpan StuckPendingAfter = TimeSpan.FromMinutes(60);
    public static readonly TimeSpan RenderAllowance = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The time to live is 60 − 30 = 30 minutes. A message taken just before it expires still has
    /// the full 30-minute allowance before the 60-minute stuck mark.
    /// </summary>
    public static readonly TimeSpan MessageTimeToLive =
        StuckPendingAfter - RenderAllowance;
}
/// <summary>
/// The Key, SizeBytes, Sha256 and other output fields are nullable because a report may carry only
/// a Status and an Error.
/// </summary>
public sealed class ShareRenditionWebhookRequest {
    public Guid AttemptId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Key { get; set; }
    public long? SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public int? DurationMs { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? PosterKey { get; set; }
    public string? Error { get; set; }
}
