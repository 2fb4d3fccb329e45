using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Files left behind by an interrupted recording: the temporary and final video paths,
/// its frame rate and the optional audio, controller and metadata streams.
/// </summary>
public sealed record InterruptedRecordingFiles(
    string TempPath,
    string FinalPath,
    int Fps,
    string? GameWavPath = null,
    string? MicWavPath = null,
    string? VoiceWavPath = null,
    // Controller stream (.wcc).
    string? ControllerPath = null,
    // .json sidecar of the video. Without it the WAVs can't be anchored.
    string? VideoMetadataPath = null);
