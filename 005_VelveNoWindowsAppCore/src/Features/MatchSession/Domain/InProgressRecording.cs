using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain;

/// <summary>
/// Local-only checkpoint describing a timeline recording that was started but not
/// yet finished. Survives Track process crashes — the matching <see cref="Ports.FinalizationJournalRow"/> +
/// this checkpoint together let the next startup finalise (Added/Failed) or park
/// (Running/NeedsOperator) the abandoned bundle. Stored as a JSON sidecar file at
/// <c>&lt;tempPath&gt;.json</c> and mirrored onto the journal row's RecordingJson column.
/// </summary>
public sealed record InProgressRecording(
    string TempPath,
    string FinalPath,
    string? GameWavPath,
    string? MicWavPath,
    string? VoiceWavPath,
    string? ControllerPath,
    string? VideoMetadataPath,
    int Fps,
    string RecordingSettingsJson,
    DateTimeOffset StartedAt,
    string? Game,
    string? MapName,
    string? GameMode,
    Guid OwnerInstanceId,
    int OwnerProcessId,
    DateTime? OwnerProcessStartedAtUtc)
{
    /// <summary>
    /// A null naming policy keeps the exact C# property names, so the sidecar file and the
    /// RecordingJson column stay readable by TryParse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public static InProgressRecording? TryParse(string json)
    {
        // An empty or whitespace sidecar or column means no checkpoint rather than an error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<InProgressRecording>(json, JsonOptions);
            // A checkpoint without both paths can't be finalised or parked, so it counts as
            // unreadable and yields null like malformed JSON.
            return parsed is not null && !string.IsNullOrEmpty(parsed.TempPath) && !string.IsNullOrEmpty(parsed.FinalPath)
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; a corrupt checkpoint gives null so startup can carry
            // on.
            return null;
        }
    }
}
