using VelveNo.WindowsApp.Core.Features.Clips.Application;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

public sealed partial class ClipGrpcService
{
    /// <summary>
    /// Writes the clip's poster (its middle frame) beside it and returns its path. A clip whose
    /// codec the bundled ffmpeg can't decode gets none, and a failed or slow poster never fails the
    /// clip: it is deleted and null is returned.
    /// </summary>
    private async Task<string?> TryMakePosterAsync(IFfmpegRunner ffmpeg, string clipPath, string videoCodec, int durationMs, CancellationToken ct)
    {
        var posterPath = ClipFiles.PosterPath(clipPath);
        try
        {
            var decodable = false;
            foreach (var decoder in ClipCommands.DecodersFor(videoCodec))
            {
                if (await ffmpeg.HasDecoderAsync(decoder, ct))
                {
                    decodable = true;
                    break;
                }
            }
            if (!decodable)
            {
                return null;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PosterTimeout);
            await ffmpeg.RunAsync(ClipCommands.PosterArgs(clipPath, durationMs, posterPath), timeout.Token);
            return File.Exists(posterPath) ? posterPath : null;
        }
        catch (Exception error) when (error is InvalidOperationException || (error is OperationCanceledException && !ct.IsCancellationRequested))
        {
            _logger.LogWarning(error, "No poster for {ClipPath}", clipPath);
            DeletePartial(posterPath);
            return null;
        }
    }
}
