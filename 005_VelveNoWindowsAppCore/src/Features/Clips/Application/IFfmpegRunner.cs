namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// Port for the FFmpeg CLI wrapper used by clip export.
/// </summary>
/// <remarks>
/// Lifetime: singleton. Each method spawns a fresh process; concurrency is bounded by the
/// caller (export service, picker service) rather than the runner. Cancellation via
/// <paramref name="ct"/> kills the child process via <see cref="System.Diagnostics.Process.Kill(bool)"/>.
/// </remarks>
public interface IFfmpegRunner
{
    /// <summary>
    /// Runs FFmpeg with the given arguments. Throws <see cref="FfmpegNotFoundException"/> if the
    /// binary isn't available, <see cref="OperationCanceledException"/> on cancellation, or
    /// <see cref="InvalidOperationException"/> on non-zero exit with the FFmpeg tail in the message.
    /// </summary>
    Task<string> RunAsync(string arguments, CancellationToken ct, Action<TimeSpan>? progress = null);

    /// <summary>
    /// Returns ffmpeg's report on the given file (Duration, streams) from <c>ffmpeg -hide_banner -i</c>.
    /// </summary>
    Task<string> ProbeAsync(string path, CancellationToken ct);

    /// <summary>
    /// Returns true when <c>ffmpeg -decoders</c> reports the named decoder as available in this
    /// build. Cached per runner instance.
    /// </summary>
    Task<bool> HasDecoderAsync(string decoder, CancellationToken ct);
}
