/*
 * Restores one match's media. The match guid is checked, the match detail fetched, and the files
 * kept that have a local path missing on disk and an absolute http or https URL. They are
 * downloaded one after another into a ".restoring" file beside the target, which is moved into
 * place only after any size check passes. The first failed download or size mismatch ends the run
 * and reports how many files were restored up to then. The outcome is success when at least one
 * file downloads, even if other missing files had no URL.
 */
namespace VelveNo.WindowsApp.Core.Features.GameStats.Application;

/// <summary>
/// Brings back the media of a match whose local files are gone (delete-after-sync, a moved
/// folder) from their cloud copies. The match detail (server record merged with this device's
/// files) names, per role, where the file belongs on disk and its cloud URL; each file missing
/// on disk that has a cloud URL is downloaded to a temporary name beside its place and moved in
/// once complete. Error codes: invalid_match_guid, match_not_found, not_in_cloud,
/// download_failed, size_mismatch.
/// </summary>
public sealed class MatchMediaRestoreService
{
    /// <summary>
    /// The name under which the factory's client is requested.
    /// </summary>
    public const string HttpClientName = "MatchMediaRestore";
    /// <summary>
    /// Progress is reported per file after each full MiB of that file's bytes, and again after each
    /// file finishes.
    /// </summary>
    private const int ProgressStepBytes = 1024 * 1024;

    private readonly IGameStatsApplicationService _stats;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<MatchMediaRestoreService> _logger;

    public MatchMediaRestoreService(
        IGameStatsApplicationService stats,
        IHttpClientFactory httpClientFactory,
        ILogger<MatchMediaRestoreService> logger)
    {
        _stats = stats ?? throw new ArgumentNullException(nameof(stats));
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<MediaRestoreOutcome> RestoreAsync(
        string game,
        string matchGuid,
        Func<MediaRestoreProgress, Task> onProgress,
        CancellationToken ct)
    {
        if (!Guid.TryParse(matchGuid, out _))
        {
            return new MediaRestoreOutcome(false, 0, "invalid_match_guid");
        }

        var detail = await _stats.GetMatchDetailAsync(game, matchGuid, ct);
        if (detail is null)
        {
            return new MediaRestoreOutcome(false, 0, "match_not_found");
        }

        // A null file list counts as empty. Files with a blank LocalPath are skipped, because
        // there is nowhere to put them.
        var missing = (detail.Files ?? [])
            .Where(f => !string.IsNullOrWhiteSpace(f.LocalPath) && !File.Exists(f.LocalPath))
            .ToList();
        if (missing.Count == 0)
        {
            return new MediaRestoreOutcome(true, 0, null);
        }

        var downloads = missing
            .Where(f => Uri.TryCreate(f.RemoteUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            .ToList();
        if (downloads.Count == 0)
        {
            _logger.LogWarning("Restore of match {MatchGuid}: {Count} local file(s) missing and none has a cloud copy", matchGuid, missing.Count);
            return new MediaRestoreOutcome(false, 0, "not_in_cloud");
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        // Unknown sizes count as 0 here and are later added from Content-Length. With one known 10
        // MB file and one unknown file announcing 5 MB, the total goes from 10 MB to 15 MB once
        // the second file's headers arrive.
        var bytesTotal = downloads.Sum(f => f.SizeBytes ?? 0);
        long bytesDone = 0;
        var restored = 0;
        foreach (var file in downloads)
        {
            var target = file.LocalPath!;
            var temp = target + ".restoring";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            try
            {
                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory. Files restored before a failure stay in place.
                using var response = await client.GetAsync(file.RemoteUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Restore of match {MatchGuid}: the {Role} download answered {Status}", matchGuid, file.Role, (int)response.StatusCode);
                    return new MediaRestoreOutcome(false, restored, "download_failed");
                }

                if (file.SizeBytes is null && response.Content.Headers.ContentLength is { } announced)
                {
                    bytesTotal += announced;
                }

                long written = 0;
                await using (var source = await response.Content.ReadAsStreamAsync(ct))
                await using (var sink = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long reported = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await sink.WriteAsync(buffer.AsMemory(0, read), ct);
                        written += read;
                        bytesDone += read;
                        // reported is counted per file. With full 81,920-byte reads, the first
                        // report comes on the 13th read, at 1,064,960 bytes.
                        if (written - reported >= ProgressStepBytes)
                        {
                            reported = written;
                            // Math.Max keeps the total from dropping below the bytes done when
                            // sizes were unknown or understated.
                            await onProgress(new MediaRestoreProgress(bytesDone, Math.Max(bytesTotal, bytesDone)));
                        }
                    }
                }

                // Only a positive known size is checked; a null or zero size skips the check.
                if (file.SizeBytes is { } expected && expected > 0 && expected != written)
                {
                    _logger.LogWarning("Restore of match {MatchGuid}: the {Role} download has {Written} bytes, {Expected} expected", matchGuid, file.Role, written, expected);
                    File.Delete(temp);
                    return new MediaRestoreOutcome(false, restored, "size_mismatch");
                }

                // With overwrite false, a file that appeared at the target in the meantime makes
                // Move throw. The catch below then deletes the temp file and rethrows.
                File.Move(temp, target, overwrite: false);
                restored++;
                await onProgress(new MediaRestoreProgress(bytesDone, Math.Max(bytesTotal, bytesDone)));
                _logger.LogInformation("Restored {Role} of match {MatchGuid} to {Path} ({Bytes} bytes)", file.Role, matchGuid, target, written);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Restore of match {MatchGuid}: the {Role} download failed", matchGuid, file.Role);
                TryDelete(temp);
                return new MediaRestoreOutcome(false, restored, "download_failed");
            }
            catch
            {
                TryDelete(temp);
                throw;
            }
        }

        return new MediaRestoreOutcome(true, restored, null);
    }

    /// <summary>
    /// Only IO and access errors are swallowed, so cleanup inside a catch never replaces the
    /// exception being rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
