/*
 * Carries the recording values as init-only properties, so an instance cannot change once built;
 * each property has a default, so an initializer that sets only some of them still yields a
 * complete config.
 */
namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

/// <summary>
/// Effective recording configuration (after policy clamping, entitlement, and defaults).
/// This is what the recorder consumes.
/// </summary>
public sealed class EffectiveRecordingConfig
{
    public string Resolution { get; init; } = "1080p";
    public int Fps { get; init; } = 60;
    /// <summary>
    /// Has no default, so it stays null unless the initializer sets it.
    /// </summary>
    public int? MaxBitrateMbps { get; init; }
    public string CodecFamily { get; init; } = "h264";
    public string QualityPreset { get; init; } = "medium";
    public bool RecordAudio { get; init; } = true;
    public string GameAudioSource { get; init; } = "default";
    /// <summary>
    /// Init-only stops the dictionary from being replaced but not its entries from changing; it
    /// defaults to empty.
    /// </summary>
    public Dictionary<string, string> GameSpecificAudioDevices { get; init; } = new();
    public bool CaptureMic { get; init; }
    public bool CaptureControllerInput { get; init; }
    public bool CaptureKeyboardMouseInput { get; init; }
    public Dictionary<string, string> GameSpecificInputMethods { get; init; } = new();

    // Microphone and voice chat settings
    public string MicrophoneDevice { get; init; } = "default";
    public string VoiceChatDevice { get; init; } = "default";
    public int MicrophoneVolume { get; init; } = 100;
    public int VoiceChatVolume { get; init; } = 100;
    public int GameAudioVolume { get; init; } = 100;
}
