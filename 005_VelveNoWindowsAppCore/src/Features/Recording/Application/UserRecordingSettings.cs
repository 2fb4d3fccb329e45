namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>Recording settings chosen by the user: resolution, frame rate
/// and whether the microphone is captured.</summary>
public sealed class UserRecordingSettings
{
    /// <summary>One of: 720p, 1080p, 1440p, 4K, native.</summary>
    public string Resolution { get; init; } = "1080p";

    /// <summary>One of: 30, 60, 120.</summary>
    public int Fps { get; init; } = 60;

    /// <summary>
    /// Defaults to false, so the microphone is off unless set.
    /// </summary>
    public bool CaptureMic { get; init; }
}
