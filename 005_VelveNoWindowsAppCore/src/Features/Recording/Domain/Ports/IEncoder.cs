using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Abstraction for video and audio encoding.
/// </summary>
public interface IEncoder : IAsyncDisposable
{
    /// <summary>
    /// Fired when the encoder enters a degraded state (network congestion, resource contention, etc.).
    /// </summary>
    event Action<string>? Degraded;

    /// <summary>
    /// Starts the encoding process, writing to <paramref name="outputPath"/>.
    /// </summary>
    Task StartAsync(EffectiveRecordingOptions options, string outputPath, CancellationToken ct);

    /// <summary>
    /// Writes a single video frame to the pipeline.
    /// </summary>
    Task WriteVideoAsync(RefCountedFrame frame, CancellationToken ct);

    /// <summary>
    /// Writes a single audio frame to the pipeline.
    /// </summary>
    Task WriteAudioAsync(ReadOnlyMemory<byte> pcm, long sampleTicks, CancellationToken ct);

    /// <summary>
    /// Initiates the shutdown and finalization of the encoding process.
    /// </summary>
    Task StopAsync(CancellationToken ct);
}
