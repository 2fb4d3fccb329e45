using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Adds asynchronous disposal and sidecar hosting to the base encoder contract.
/// </summary>
public interface IEncoder2 : IEncoder, IAsyncDisposable, IRecordingSidecarHost
{
    Task StartAsync(
        EffectiveRecordingOptions options,
        string outputPath,
        int srcWidth,
        int srcHeight,
        CancellationToken ct);

    /// <param name="startupTimeout">Overrides the encoder's default startup timeout;
    /// <c>StartAsync</c> may block that long before returning.</param>
    Task StartAsync(
        EffectiveRecordingOptions options,
        string outputPath,
        int srcWidth,
        int srcHeight,
        CancellationToken ct,
        TimeSpan startupTimeout);

    /// <summary>
    /// Hook awaited JUST BEFORE launching the encoder subprocess. Lets the recorder reset the
    /// per-session timescale base AFTER the gate already opened and BEFORE the encoder starts
    /// stamping. Optional: kept <c>null</c> if unused.
    /// </summary>
    Func<Task>? BeforeEncoderLaunch { get; set; }

    /// <summary>
    /// Name of the backend actually in use (richer diagnostics). In a fallback it may differ
    /// from the configured backend. Examples: <c>"h264_nvenc"</c>, <c>"libx264"</c>.
    /// </summary>
    string EncoderKind { get; }

    /// <summary>
    /// Fault notification from the encoder's background threads so the owner can surface it
    /// instead of staying silent. Payload is a short English fault description. Optional:
    /// encoders without background threads never fire it.
    /// </summary>
    event Action<string>? Failed;

    Task WaitForReadyAsync(CancellationToken ct);

    /// <summary>
    /// Takes the UTC ticks at gate opening together with the matching video QPC value, anchoring
    /// the encoder's timeline to wall-clock time.
    /// </summary>
    void StampTimeBase(long gateOpenedUtcTicks, long videoQpc);

    void OnFrameAccepted();

    void RequestTimelineRepeats(int count);

    int TimelineRepeatsTotal { get; }

    int TimelineRepeatsDroppedTotal { get; }

    int? GetExitCode();

    bool IsOutputValid();

    /// <summary>
    /// Default no-op, so encoders that only stamp once need not implement refinement.
    /// </summary>
    public void RefineTimeBase(long gateOpenedUtcTicks, long videoQpc)
    {
    }

    /// <summary>
    /// Defaults to null, so callers must handle encoders that expose no pipeline statistics.
    /// </summary>
    public EncoderPipelineStats? PipelineStats => null;
}
