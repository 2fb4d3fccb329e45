/*
 * Defines the user-editable recording section as mutable properties, each with its own default.
 * Attributes on the properties record the rules that other code reads: allowed string values,
 * display units, entitlement gates, policy keys for valid options, and optional or removable
 * flags. Unlike the effective config, optional entries here are nullable.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

/// <summary>
/// Recording settings applied during desktop recording sessions.
/// </summary>
[PartialUpdates(true)]
public sealed class RecordingSettings
{
    [DisplayMetadata("Auto Record", "Automatically start recording when a game launches")]
    public bool AutoRecord { get; set; } = true;

    /// <summary>
    /// Defaults to off, and its value is gated by the AllowMic entitlement, so a stored true may
    /// not be the value used.
    /// </summary>
    [DisplayMetadata("Microphone Enabled", "Include microphone audio in recordings")]
    [EntitlementGated(EntitlementType.AllowMic)]
    public bool MicrophoneEnabled { get; set; }

    /// <summary>
    /// The default must stay one of the AllowedValues entries, or the property would start out of
    /// range.
    /// </summary>
    [DisplayMetadata("Quality Preset", "Recording quality preset")]
    [AllowedValues("low", "medium", "high", "ultra", "custom")]
    public string QualityPreset { get; set; } = "medium";

    [DisplayMetadata("Codec", "Video codec for encoding")]
    [AllowedValues("auto", "h264", "av1")]
    public string Codec { get; set; } = "auto";

    /// <summary>
    /// Combines an entitlement cap on MaxFps with the ValidFramerates policy key, so the policy
    /// supplies the valid options and the entitlement limits the top one; the default is 60.
    /// </summary>
    [DisplayMetadata("Framerate", "Recording framerate")]
    [Unit(SettingsUnit.Fps)]
    [EntitlementGated(EntitlementType.MaxFps)]
    [DeriveFromPolicy("ValidFramerates")]
    public int Framerate { get; set; } = 60;

    /// <summary>
    /// Stored as a string label such as "1080p", so its order comes from the ResolutionOrder policy
    /// key rather than from a numeric comparison.
    /// </summary>
    [DisplayMetadata("Resolution", "Recording resolution")]
    [EntitlementGated(EntitlementType.MaxResolution)]
    [DeriveFromPolicy("ResolutionOrder")]
    public string Resolution { get; set; } = "1080p";

    [DisplayMetadata("Record Audio", "Include game audio in recordings")]
    public bool RecordAudio { get; set; } = true;

    /// <summary>
    /// Optional but not removable, unlike MicrophoneDevice below.
    /// </summary>
    [DisplayMetadata("Game Audio Source", "Audio device ID for game recordings")]
    [OptionalSetting]
    public string? GameAudioSource { get; set; } = "default";

    /// <summary>
    /// Keys map to audio device IDs that override GameAudioSource for that game.
    /// </summary>
    [DisplayMetadata("Game-Specific Audio Devices", "Audio device IDs per game (overrides GameAudioSource)")]
    [OptionalSetting]
    public Dictionary<string, string>? GameSpecificAudioDevices { get; set; } = new();

    /// <summary>
    /// Marked removable, so it may be cleared to null as well as set.
    /// </summary>
    [DisplayMetadata("Microphone Device", "Specific microphone device to use")]
    [OptionalSetting]
    [RemovableSetting]
    public string? MicrophoneDevice { get; set; } = "default";

    [DisplayMetadata("Voice Chat Device", "Output device for in-game voice chat (to be mixed with microphone)")]
    [OptionalSetting]
    [RemovableSetting]
    public string? VoiceChatDevice { get; set; } = "default";

    /// <summary>
    /// The Percent unit is for display only; there are no NumberBounds here, so the 0-100 range
    /// appears only in the description text.
    /// </summary>
    [DisplayMetadata("Microphone Volume", "Microphone recording volume (0-100%)")]
    [Unit(SettingsUnit.Percent)]
    public int MicrophoneVolume { get; set; } = 100;

    [DisplayMetadata("Voice Chat Volume", "Voice chat recording volume (0-100%)")]
    [Unit(SettingsUnit.Percent)]
    public int VoiceChatVolume { get; set; } = 100;

    [DisplayMetadata("Game Audio Volume", "Game audio recording volume (0-100%)")]
    [Unit(SettingsUnit.Percent)]
    public int GameAudioVolume { get; set; } = 100;

    [DisplayMetadata("Record Controller Input", "Capture controller inputs for reaction time, aim stats and the input overlay")]
    public bool RecordControllerInput { get; set; } = true;

    [DisplayMetadata("Record Keyboard & Mouse Input", "Capture keyboard and mouse inputs (game keys only, while the game is focused) for reaction time, aim stats and the input overlay")]
    public bool RecordKeyboardMouseInput { get; set; } = true;

    [DisplayMetadata("Game-Specific Input Methods", "Input capture method per game (controller or kbm)")]
    [OptionalSetting]
    public Dictionary<string, string>? GameSpecificInputMethods { get; set; } = new();
}
