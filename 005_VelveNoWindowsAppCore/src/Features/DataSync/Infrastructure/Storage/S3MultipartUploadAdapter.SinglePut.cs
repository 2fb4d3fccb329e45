using System.Security.Cryptography;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Storage;

public sealed partial class S3MultipartUploadAdapter
{
    /// <summary>
    /// The server chose one PUT for the whole file: the file goes to the session's presigned URL
    /// with its content type (transient failures retried like a part), then the SHA-256 of what
    /// was sent is reported, unless the caller already knows it.
    /// </summary>
    private async Task<UploadOutcome> UploadSingleAsync(
        UploadSessionResponse session,
        string filePath,
        long totalBytes,
        IProgress<UploadProgress>? progress,
        string? knownSha256,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(session.PutUrl))
        {
            throw new InvalidOperationException("single-part session without PutUrl");
        }

        var url = new Uri(session.PutUrl);
        progress?.Report(new UploadProgress(0, totalBytes));
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await using var file = File.OpenRead(filePath);
                await _gateway.PutAsync(url, string.IsNullOrEmpty(session.ContentType) ? null : session.ContentType, file, totalBytes, ct);
                break;
            }
            catch (HttpRequestException ex) when (attempt < _maxPartRetries)
            {
                _logger.LogWarning(ex, "Single-part upload attempt {Attempt}/{Max} failed; retrying", attempt, _maxPartRetries);
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct);
            }
        }
        progress?.Report(new UploadProgress(totalBytes, totalBytes));

        var sha256 = knownSha256;
        if (sha256 is null)
        {
            await using var file = File.OpenRead(filePath);
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant();
        }

        _logger.LogInformation("Uploaded {BlobName} ({Size} bytes, single part); SHA-256 {Sha}", session.BlobName, totalBytes, sha256);
        return new UploadOutcome(session.BlobName, sha256, totalBytes, session.UploadSessionId);
    }
}
