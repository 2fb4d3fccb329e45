/*
 * Scans folders on a thread-pool task for finished and partial MP4 recordings, returning each path
 * with its UTC last-write time. Both methods return an empty list for a blank or missing
 * directory, drop any file whose timestamp read throws IOException, and build the list inside the
 * task. The token is only handed to Task.Run, so it can stop the task from starting but is not
 * checked during the scan.
 */
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Infrastructure;

/// <summary>
/// Enumerates a recordings folder hierarchy for <c>.mp4</c> files while excluding
/// partial outputs (<c>*.partial.mp4</c>). Offloaded via <see cref="Task.Run"/> because we scan the whole tree.
/// </summary>
public sealed class FileSystemRecordingsDirectoryScanner : IRecordingsDirectoryScanner
{
    public Task<IReadOnlyList<RecordingFileInfo>> EnumerateMp4FilesAsync(string directory, CancellationToken ct = default) =>
        Task.Run(
            () =>
            {
                // A blank or nonexistent directory yields an empty result instead of an exception
                // from EnumerateFiles.
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    // The cast gives both branches of the lambda the same IReadOnlyList type.
                    return (IReadOnlyList<RecordingFileInfo>)Array.Empty<RecordingFileInfo>();
                }

                // The "*.mp4" pattern also matches partial outputs such as "Game.partial.mp4", so
                // the next filter removes them, ignoring case, so "Game.PARTIAL.MP4" is excluded
                // too.
                return Directory
                    .EnumerateFiles(directory, "*.mp4", RecordingsFolderScan.Recursive())
                    .Where(f => !f.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase))
                    .Select(f =>
                    {
                        // An IOException while reading one file's timestamp drops only that entry;
                        // other exception types fault the returned task.
                        try
                        {
                            return new RecordingFileInfo(f, File.GetLastWriteTimeUtc(f));
                        }
                        catch (IOException)
                        {
                            return null;
                        }
                    })
                    .Where(f => f != null)
                    .Select(f => f!)
                    .ToList();
            },
            ct);

    public Task<IReadOnlyList<RecordingFileInfo>> EnumeratePartialRecordingsAsync(
        string tempDirectory,
        CancellationToken ct = default) =>
        Task.Run(
            () =>
            {
                if (string.IsNullOrWhiteSpace(tempDirectory) || !Directory.Exists(tempDirectory))
                {
                    return (IReadOnlyList<RecordingFileInfo>)Array.Empty<RecordingFileInfo>();
                }

                // Only the top level of the temp directory is searched, unlike the finished-file
                // scan.
                return Directory
                    .EnumerateFiles(tempDirectory, "*.partial.mp4", SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase))
                    .Select(f =>
                    {
                        try
                        {
                            return new RecordingFileInfo(f, File.GetLastWriteTimeUtc(f));
                        }
                        catch (IOException)
                        {
                            return null;
                        }
                    })
                    .Where(f => f != null)
                    .Select(f => f!)
                    .ToList();
            },
            ct);
}
