/*
 * Async file queries for size, SHA-256 and video duration in 100 ns units, plus a synchronous
 * existence check. Size and duration are nullable.
 */
namespace VelveNo.WindowsApp.Core.Shared.Application;

public interface IFileSystemService
{
    Task<long?> GetFileSizeAsync(string filePath, CancellationToken cancellationToken = default);
    Task<string> GetFileSha256Async(string filePath, CancellationToken cancellationToken = default);
    Task<long?> GetVideoDuration100nsAsync(string filePath, CancellationToken cancellationToken = default);
    bool FileExists(string filePath);
}
