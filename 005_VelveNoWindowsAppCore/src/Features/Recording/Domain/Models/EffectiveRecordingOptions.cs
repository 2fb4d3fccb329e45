namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

/// <summary>
/// What the worker actually used for a given recording.
/// </summary>
/// <param name="MaxBitrateMbps">Optional encoder bitrate cap in Mbps. Null = preset default.</param>
public sealed record EffectiveRecordingOptions(
    string Resolution,
    int Fps,
    bool Mic,
    bool Controller,
    string EncoderKind,
    string CodecFamily = "h264",
    string Quality = "medium",
    bool Speakers = true,
    string? OutputPath = null,
    string? AudioDeviceId = null,
    string? MicrophoneDeviceId = null,
    string? VoiceChatDeviceId = null,
    float MicLevel = 1f,
    float VoiceChatLevel = 1f,
    float GameAudioLevel = 1f,
    int? GameProcessId = null,
    bool AllowEndpointGameAudio = false,
    int? MaxBitrateMbps = null);
