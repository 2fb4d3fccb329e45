/*
 * Decides from a recording-settings JSON string whether a share render should include game audio.
 */
using System.Text.Json;

namespace VelveNo.Core.Features.Shares;

public static class ShareRenderAudioPolicy {
    public const string CaptureModeProperty = "GameAudioCaptureMode";

    /// <summary>
    /// Returns true only when the root is a JSON object whose GameAudioCaptureMode property (name
    /// matched in any case) holds the string "process" in any case. Blank input, a non-object root,
    /// malformed JSON, a missing property or any other value all give false.
    /// </summary>
    public static bool IncludeAudio(string? recordingSettingsJson) {
        if (string.IsNullOrWhiteSpace(recordingSettingsJson)) return false;
        try {
            using var document = JsonDocument.Parse(recordingSettingsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            foreach (var property in document.RootElement.EnumerateObject()) {
                // The first name that matches decides; a later property whose name differs only in
                // case is never read.
                if (string.Equals(property.Name, CaptureModeProperty,
                        StringComparison.OrdinalIgnoreCase)) {
                    return property.Value.ValueKind == JsonValueKind.String
                        && string.Equals(property.Value.GetString(), "process",
                            StringComparison.OrdinalIgnoreCase);
                }
            }
        } catch (JsonException) {
            return false;
        }
        return false;
    }
}
