namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

/// <summary>
/// Inspection port over the local recordings directory and its <c>.mp4.partial</c> siblings,
/// so the finalization reaper can be tested without the real filesystem.
/// </summary>
public interface IRecordingsDirectoryScanner
{
    /// <summary>
    /// Enumerates <c>.mp4</c> recordings in topmost <paramref name="directory"/>. URI-mode sessions use
    /// dedicated <c>…_sessions/…_{SessionGuid}</c> subdirectories and are reached by recursive
    /// per-row recording ownership, not by this topmost sweep. Missing directory yields an empty list.
    /// </summary>
    Task<IReadOnlyList<RecordingFileInfo>> EnumerateMp4FilesAsync(string directory, CancellationToken ct = default);

    /// <summary>
    /// Enumerates <c>.mp4.partial</c> recordings in topmost <paramref name="tempDirectory"/>. URI-mode
    /// relocated partials live under <c>tmp/{SessionGuid}/{RecordingGuid}.mp4.partial</c> and are reached
    /// by per-row recording ownership, not by this topmost sweep.
    /// </summary>
    Task<IReadOnlyList<RecordingFileInfo>> EnumeratePartialRecordingsAsync(string tempDirectory, CancellationToken ct = default);
}
