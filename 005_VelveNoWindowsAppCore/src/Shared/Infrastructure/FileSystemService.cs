/*
 * Answers questions about files: whether one exists, its size, its SHA-256 digest and its video
 * duration. Each async method returns null and logs when the file is missing or the operation
 * throws, so callers never get an exception from these methods. The duration comes from running
 * the configured FFmpeg executable on the file, reading its stderr under a linked timeout, and
 * parsing the "Duration:" field into 100-ns ticks. MediaToolsOptions supplies the FFmpeg path and
 * the timeout; the constructor reads its Value once and keeps that instance.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Shared.Application;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure;

/// <summary>
/// File system implementation with comprehensive logging and proper error handling
/// </summary>
public sealed class FileSystemService(
    ILogger<FileSystemService> logger,
    IOptions<MediaToolsOptions> mediaToolsOptions) : IFileSystemService
{
    private readonly ILogger<FileSystemService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly MediaToolsOptions _mediaToolsOptions = mediaToolsOptions?.Value ?? throw new ArgumentNullException(nameof(mediaToolsOptions));


    public Task<long?> GetFileSizeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            // The existence check runs first so a missing file logs at Debug, not Error. A file
            // deleted between the check and the read still lands in the catch.
            if (!File.Exists(filePath))
            {
                _logger.LogDebug("[FileSystem] File not found: {Path}", filePath);
                return Task.FromResult<long?>(null);
            }

            var fileInfo = new FileInfo(filePath);
            return Task.FromResult<long?>(fileInfo.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[FileSystem] Failed to get file size: {Path}", filePath);
            return Task.FromResult<long?>(null);
        }
    }

    public async Task<string?> GetFileSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                _logger.LogDebug("[FileSystem] File not found for checksum: {Path}", filePath);
                return null;
            }

            using var stream = File.OpenRead(filePath);
            using var sha256 = SHA256.Create();
            var hash = await sha256.ComputeHashAsync(stream, cancellationToken);
            // BitConverter gives dash-separated uppercase pairs ("AB-CD-…"). Removing the dashes
            // and lowering the case yields the 64-character lowercase hex digest.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[FileSystem] Failed to compute SHA-256: {Path}", filePath);
            return null;
        }
    }

    public async Task<long?> GetVideoDuration100nsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                _logger.LogDebug("[FileSystem] File not found for duration extraction: {Path}", filePath);
                return null;
            }

            // ArgumentList passes the path as one argument, so a path with spaces needs no
            // quoting. With only an input and no output file, FFmpeg prints the stream information
            // and stops.
            var startInfo = new ProcessStartInfo
            {
                FileName = _mediaToolsOptions.FfmpegPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-hide_banner");
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add(filePath);

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                _logger.LogError("[FileSystem] Failed to start FFmpeg metadata probe");
                return null;
            }

            // The linked source ends the wait on either the caller's token or ProbeTimeoutMs. With
            // the default of 30000, that is 30 seconds.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_mediaToolsOptions.ProbeTimeoutMs);

            // Both pipes are drained at the same time as the exit wait, so a full stderr buffer
            // cannot stall FFmpeg while only stdout is read.
            var outputTask = process.StandardOutput.ReadToEndAsync(cts.Token);
            var errorOutputTask = process.StandardError.ReadToEndAsync(cts.Token);
            try
            {
                await Task.WhenAll(process.WaitForExitAsync(cts.Token), outputTask, errorOutputTask);
            }
            catch (OperationCanceledException)
            {
                // A child still running after cancellation is killed along with its descendants.
                // Cancellation or timeout always returns null, whatever output was already read.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    _logger.LogWarning("[FileSystem] FFmpeg metadata probe killed due to timeout or cancellation");
                }
                return null;
            }

            // FFmpeg writes the input information to stderr, not stdout. The result depends only
            // on this parse; the exit code appears only in the warning.
            var duration = ParseFfmpegDuration100ns(await errorOutputTask);
            if (duration.HasValue)
            {
                return duration;
            }

            _logger.LogWarning(
                "[FileSystem] Failed to parse FFmpeg duration output for {Path} (exit code {ExitCode})",
                filePath,
                process.ExitCode);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[FileSystem] Failed to extract video duration: {Path}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Finds the first "Duration:", takes the text up to the next comma and parses it as a
    /// TimeSpan. For example, "Duration: 00:01:23.45, start" becomes 83.45 s, which is 834,500,000
    /// ticks. A missing marker, a missing comma or text that is not a time gives null.
    /// </summary>
    internal static long? ParseFfmpegDuration100ns(string errorOutput)
    {
        var durationIndex = errorOutput.IndexOf("Duration:", StringComparison.Ordinal);
        if (durationIndex < 0)
        {
            return null;
        }

        var valueStart = durationIndex + "Duration:".Length;
        var valueEnd = errorOutput.IndexOf(',', valueStart);
        // The comparison also rejects a comma that directly follows the colon, which leaves
        // nothing to parse.
        if (valueEnd <= valueStart)
        {
            return null;
        }

        var durationText = errorOutput[valueStart..valueEnd].Trim();
        if (!TimeSpan.TryParse(durationText, System.Globalization.CultureInfo.InvariantCulture, out var duration))
        {
            return null;
        }

        return duration.Ticks;
    }

    public bool FileExists(string filePath) => File.Exists(filePath);
}

/// <summary>
/// Binds the FFmpeg location and the probe timeout used by GetVideoDuration100nsAsync. The default
/// path is ffmpeg.exe in the application's base directory.
/// </summary>
public sealed class MediaToolsOptions
{
    [Required]
    public string FfmpegPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");

    public int ProbeTimeoutMs { get; set; } = 30000;
}
