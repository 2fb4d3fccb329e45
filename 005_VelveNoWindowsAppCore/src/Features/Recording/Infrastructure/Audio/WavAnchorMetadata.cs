using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// The anchor a track writes as soon as its timeline is anchored, next to its WAV: enough for the
/// salvage of an interrupted recording to align the track when the full metadata written at stop
/// never came. Removed once that full metadata is saved.
/// </summary>
internal sealed record WavAnchorMetadata(
    [property: JsonPropertyName("track")] string Track,
    [property: JsonPropertyName("capture_mode")] string CaptureMode,
    [property: JsonPropertyName("utc_ticks_t0")] long FirstFrameUtcTicks,
    [property: JsonPropertyName("first_real_audio_utc_ticks")] long? FirstRealAudioUtcTicks,
    [property: JsonPropertyName("first_real_audio_qpc")] long? FirstRealAudioQpc,
    [property: JsonPropertyName("wav_head_frames")] long WavHeadFrames,
    [property: JsonPropertyName("sample_rate")] int SampleRate,
    [property: JsonPropertyName("placement")] string? Placement)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The anchor file of a track WAV: <c>clip_game.wav.anchor.json</c>.</summary>
    public static string PathFor(string wavPath) => wavPath + ".anchor.json";

    /// <summary>Writes the anchor through a temp file, so a reader never sees half of it.</summary>
    public void Write(string path)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
        File.Move(temp, path, overwrite: true);
    }
}
