using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Closed vocabulary for why an OCR match ended: additive, never rename. Serializes as its member
/// name in detection.match.ended envelope metadata under the canonical provenance key (never a
/// configurable one). Callers resolve the provenance key themselves from the detecting profile's
/// primary metadata key.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OcrEndReason
{
    /// <summary>
    /// Serialized by member name through JsonStringEnumConverter, so renaming a member breaks
    /// stored envelopes while renumbering does not. Unknown = 0 is what a default value writes.
    /// </summary>
    Unknown = 0,
    Scoreboard = 1,
    VictoryScreen = 2,
    DefeatScreen = 3,
    ReturnToLobby = 4,
    MatchSummary = 5,
    RankUpdate = 6,
    Disconnected = 7,
}
