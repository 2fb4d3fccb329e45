using Windows.Graphics.DirectX.Direct3D11;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Pipeline for extracting text from frame surfaces by defined regions.
/// </summary>
public interface IOcrPipeline : IAsyncDisposable
{
    /// <summary>
    /// Extract OCR regions from a frame surface.
    /// </summary>
    Task<OcrExtraction> ExtractAsync(
        IDirect3DSurface surface,
        long timestampTicks,
        OcrRegionPlan regionPlan,
        CancellationToken ct);

    /// <summary>
    /// Recognize text from an extraction.
    /// When a <paramref name="gate"/> and a region's <c>TextGateRegion</c> are both present, the
    /// recognizer publishes the gate text first, then decides in order; the target read waits until the
    /// decision circuit's enable roots resolve and is skipped entirely when a root is false.
    /// An absent gate or gate region is the ungated read.
    /// </summary>
    Task<OcrDetectionResult> RecognizeAsync(
        OcrExtraction extraction,
        CancellationToken ct,
        IRegionReadGate? gate = null);
}
