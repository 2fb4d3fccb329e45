/*
 * Holds recording options as an immutable record and round-trips them through JSON with default
 * serializer options, which keep the declared property names.
 */
using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

public sealed record RecordingSettings
{
    public string Resolution { get; init; } = "1080p";
    public int Framerate { get; init; } = 60;
    public string CodecFamily { get; init; } = "h264";
    public string EncoderKind { get; init; } = "auto";
    public string QualityPreset { get; init; } = "medium";
    public bool MicrophoneEnabled { get; init; }
    public bool VoiceChatEnabled { get; init; }
    public float GameAudioLevel { get; init; } = 1.0f;
    public float MicLevel { get; init; } = 1.0f;
    public float VoiceChatLevel { get; init; } = 1.0f;
    public string GameAudioCaptureMode { get; init; } = "endpoint";
    public bool ControllerInputCaptureEnabled { get; init; }

    /// <summary>
    /// Each access returns a new instance.
    /// </summary>
    public static RecordingSettings Default => new();

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Properties absent from the JSON keep their initializer values, and a literal null falls back
    /// to Default.
    /// </summary>
    public static RecordingSettings FromJson(string json)
        => JsonSerializer.Deserialize<RecordingSettings>(json) ?? Default;
}
