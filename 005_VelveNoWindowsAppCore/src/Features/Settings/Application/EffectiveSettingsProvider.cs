/*
 * Turns the user's saved settings into the settings actually applied under a set of entitlement
 * caps. Compute returns a full copy of the settings with over-cap values replaced.
 * ComputeRecording returns a flat recording config that applies the same recording clamps and adds
 * codec and bitrate choices. Both methods also return the dotted key of each value they changed,
 * in the order the checks run. Limit tests and replacement values come from RecordingPolicy and
 * StoragePolicy. ResolveCodec consults the optional hardware gate only when the codec is automatic
 * or unrecognized.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.Policies;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Effective settings provider with entitlement-based capping
/// Implements Stage 2.3 entitlement enforcement with publicly verifiable logic
/// </summary>
public sealed class EffectiveSettingsProvider : IEffectiveSettingsProvider
{
    /// <summary>
    /// Stored codec value that requests automatic selection (AV1 when the
    /// hardware encoder reports support, otherwise H264 - <see cref="ResolveCodec"/>).
    /// </summary>
    public const string CodecAuto = "auto";

    private readonly ILogger<EffectiveSettingsProvider> _logger;
    /// <summary>
    /// Nullable by design: without a gate, automatic codec selection always yields h264.
    /// </summary>
    private readonly IHardwareEncoderGate? _hardwareEncoderGate;

    /// <summary>
    /// Convenience constructor for callers without a hardware probe; it forwards a null gate.
    /// </summary>
    public EffectiveSettingsProvider(ILogger<EffectiveSettingsProvider> logger)
        : this(logger, null)
    {
    }

    /// <summary>
    /// <paramref name="hardwareEncoderGate"/> is optional - when absent, automatic
    /// codec selection in <see cref="ResolveCodec"/> resolves to h264.
    /// </summary>
    public EffectiveSettingsProvider(
        ILogger<EffectiveSettingsProvider> logger,
        IHardwareEncoderGate? hardwareEncoderGate)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _hardwareEncoderGate = hardwareEncoderGate;
    }

    /// <inheritdoc />
    public string ResolveCodec(string requested)
    {
        // Matching ignores case and returns the lowercase form, so "H264" yields "h264". A null
        // request matches none of the three values and is handled as auto after the warning.
        if (string.Equals(requested, "h264", StringComparison.OrdinalIgnoreCase))
        {
            return "h264";
        }

        if (string.Equals(requested, "av1", StringComparison.OrdinalIgnoreCase))
        {
            return "av1";
        }

        // Any value other than h264, av1 or auto is logged and then treated as auto rather than
        // rejected.
        if (!string.Equals(requested, CodecAuto, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Unknown codec setting '{Requested}' - treating as auto",
                requested);
        }

        // Automatic: prefer AV1 when the hardware probe reports support,
        // otherwise fall back to H264.
        var hardwareSupport = _hardwareEncoderGate?.Av1Support;
        // A missing gate, a not-yet-probed result or an unsupported result all fall through to
        // h264.
        return hardwareSupport is { IsSupported: true } ? "av1" : "h264";
    }

    /// <summary>
    /// Only recording resolution, framerate and microphone, plus the two storage delete flags, are
    /// checked; every other setting is copied unchanged.
    /// </summary>
    public (VelveNoAppSettings effective, string[] clampedKeys) Compute(VelveNoAppSettings user, EntitlementCaps caps)
    {
        // The serialize-then-deserialize round trip builds a separate object tree, so assigning to
        // effective never changes the caller's user settings.
        var effective = JsonSerializer.Deserialize<VelveNoAppSettings>(JsonSerializer.Serialize(user))!;
        var clampedKeys = new List<string>();

        // Apply resolution clamp
        if (!RecordingPolicy.CanUseResolution(user.Recording.Resolution, caps.MaxResolution))
        {
            effective.Recording.Resolution = RecordingPolicy.ClampResolution(user.Recording.Resolution, caps.MaxResolution);
            clampedKeys.Add("recording.resolution");
            _logger.LogInformation("Clamped resolution from {Original} to {Effective} due to entitlement cap", 
                user.Recording.Resolution, effective.Recording.Resolution);
        }

        // Apply framerate clamp
        if (caps.MaxFps > 0 && user.Recording.Framerate > caps.MaxFps)
        {
            // A MaxFps of zero or less means no framerate cap. For example, 144 fps against a cap
            // of 60 is clamped, while 144 fps against a cap of 0 is kept.
            effective.Recording.Framerate = RecordingPolicy.ClampFps(user.Recording.Framerate, caps.MaxFps);
            clampedKeys.Add("recording.framerate");
            _logger.LogInformation("Clamped framerate from {Original} to {Effective} due to entitlement cap", 
                user.Recording.Framerate, effective.Recording.Framerate);
        }

        // Apply microphone clamp
        if (user.Recording.MicrophoneEnabled && !caps.AllowMic)
        {
            // Because of the guard above, this runs only when the microphone is on and the cap
            // forbids it.
            effective.Recording.MicrophoneEnabled = RecordingPolicy.AllowMic(user.Recording.MicrophoneEnabled, caps.AllowMic);
            clampedKeys.Add("recording.microphoneEnabled");
            _logger.LogInformation("Disabled microphone recording due to entitlement cap");
        }

        // Apply auto-delete clamp
        if (user.Storage.AutoDelete && !caps.AllowAutoDelete)
        {
            effective.Storage.AutoDelete = StoragePolicy.AllowAutoDelete(user.Storage.AutoDelete, caps.AllowAutoDelete);
            clampedKeys.Add("storage.autoDelete");
            _logger.LogInformation("Disabled auto-delete (space pressure) due to entitlement cap");
        }

        // deleteAfterSync is gated alongside autoDelete since it also
        // frees up local disk after cloud sync and uses the same gating logic
        if (user.Storage.DeleteAfterSync && !caps.AllowAutoDelete)
        {
            effective.Storage.DeleteAfterSync = StoragePolicy.AllowAutoDelete(user.Storage.DeleteAfterSync, caps.AllowAutoDelete);
            clampedKeys.Add("storage.deleteAfterSync");
            _logger.LogInformation("Disabled delete-after-sync due to entitlement cap");
        }

        // The summary log is written only when at least one clamp applied; the per-clamp logs
        // above record the individual changes.
        if (clampedKeys.Count > 0)
        {
            _logger.LogInformation("Applied {Count} entitlement clamps to settings", clampedKeys.Count);
        }

        // Keys appear in check order, so a fully clamped result lists resolution, framerate,
        // microphone, autoDelete and then deleteAfterSync.
        return (effective, clampedKeys.ToArray());
    }

    /// <summary>
    /// Works from the recording section alone, with the same resolution, framerate and microphone
    /// rules as Compute but without per-clamp logging. It adds codec resolution and bitrate, and
    /// never touches storage settings.
    /// </summary>
    public (EffectiveRecordingConfig config, string[] clampedKeys) ComputeRecording(RecordingSettings user, EntitlementCaps caps)
    {
        var clampedKeys = new List<string>();
        
        // Apply resolution clamp
        var resolution = user.Resolution;
        if (!RecordingPolicy.CanUseResolution(user.Resolution, caps.MaxResolution))
        {
            resolution = RecordingPolicy.ClampResolution(user.Resolution, caps.MaxResolution);
            clampedKeys.Add("recording.resolution");
        }

        // Apply framerate clamp
        var fps = user.Framerate;
        // The same zero-means-unlimited rule as in Compute.
        if (caps.MaxFps > 0 && user.Framerate > caps.MaxFps)
        {
            fps = RecordingPolicy.ClampFps(user.Framerate, caps.MaxFps);
            clampedKeys.Add("recording.framerate");
        }

        // Apply microphone clamp
        var captureMic = user.MicrophoneEnabled;
        var captureControllerInput = user.RecordControllerInput;
        if (user.MicrophoneEnabled && !caps.AllowMic)
        {
            captureMic = RecordingPolicy.AllowMic(user.MicrophoneEnabled, caps.AllowMic);
            clampedKeys.Add("recording.microphoneEnabled");
        }

        _logger.LogInformation("ComputeRecording: user.GameAudioSource = '{GameAudioSource}'", user.GameAudioSource);

        // The stored codec is resolved here, so the config always carries either h264 or av1.
        var codecFamily = ResolveCodec(user.Codec);
        // The log fires only when the resolved value differs from the stored one, ignoring case.
        // For example, "auto" resolving to h264 is logged, but "AV1" resolving to av1 is not.
        if (!string.Equals(codecFamily, user.Codec, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation(
                "ComputeRecording: codec '{Requested}' resolved to '{Resolved}' (AV1 hardware {Av1})",
                user.Codec,
                codecFamily,
                _hardwareEncoderGate?.Av1Support is { IsSupported: true } ? "available" : "unavailable or unprobed");
        }

        // A bitrate cap of zero or less becomes null in the config. For example, a cap of 20
        // passes through as 20, while a cap of 0 becomes null.
        var config = new EffectiveRecordingConfig
        {
            Resolution = resolution,
            Fps = fps,
            CodecFamily = codecFamily,
            MaxBitrateMbps = caps.MaxBitrateMbps > 0 ? caps.MaxBitrateMbps : null,
            QualityPreset = user.QualityPreset,
            RecordAudio = user.RecordAudio,
            CaptureMic = captureMic,
            CaptureControllerInput = captureControllerInput,
            CaptureKeyboardMouseInput = user.RecordKeyboardMouseInput,
            GameAudioSource = user.GameAudioSource,
            GameSpecificAudioDevices = user.GameSpecificAudioDevices,
            GameSpecificInputMethods = user.GameSpecificInputMethods,
            MicrophoneDevice = user.MicrophoneDevice,
            VoiceChatDevice = user.VoiceChatDevice,
            MicrophoneVolume = user.MicrophoneVolume,
            VoiceChatVolume = user.VoiceChatVolume,
            GameAudioVolume = user.GameAudioVolume
        };

        _logger.LogInformation("ComputeRecording: config.GameAudioSource = '{GameAudioSource}'", config.GameAudioSource);

        return (config, clampedKeys.ToArray());
    }
}
