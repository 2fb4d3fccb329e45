namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// State of a recording as reported by status queries and stop results.
/// </summary>
public enum RecordingState
{
    Recording,
    Stopped,
    StoppedWithPartialFile,
    Failed,
}
