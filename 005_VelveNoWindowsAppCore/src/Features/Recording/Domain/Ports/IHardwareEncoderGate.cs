using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Host.Gates;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Seam for the passive hardware-encoder availability cache: detection arms only when the cache reports
/// hardware encoding for the enabled (title, game type). Publishes the last-known-good value on boot with
/// no synchronous native probe required, and schedules passive FFmpeg availability and native-SDK probes
/// with cancellation, a bounded timeout, and fail-closed keep-last-known after a failure. The
/// hardware-AV1 temporal-elision surface (<see cref="FeatureTier"/>, <see cref="Av1Support"/>) is
/// Part B; Part A only reads the generation-agnostic availability bit.
/// </summary>
public interface IHardwareEncoderGate : IStartGate
{
    /// <summary>
    /// Whether any hardware (NVENC/AMF/QSV) H.264 encoder was found by the last passive probe. Cached for
    /// the probe window; never a synchronous native probe on the start path. False until the first
    /// background probe completes (or a restored cache value says otherwise).
    /// </summary>
    bool IsHardwareEncoderAvailable { get; }

    /// <summary>The best hardware H.264 encoder name from the last passive probe, or null when none were found.</summary>
    string? BestEncoderName { get; }

    /// <summary>
    /// Fires a background probe iff the last completed probe is older than the probe window, cancelling any
    /// still-running probe and coalescing concurrent calls into one run. Announces outside the cache lock.
    /// </summary>
    void RequestRefreshIfDue();

    /// <summary>Resolves once the startup probe (boot FFmpeg + native) completes, or the timeout elapses.</summary>
    Task<bool> WaitForInitialProbeAsync(TimeSpan timeout, CancellationToken ct = default);

    /// <summary>Resolves once any in-flight refresh probe completes, or the timeout elapses.</summary>
    Task<bool> WaitForProbesAsync(TimeSpan timeout, CancellationToken ct = default);

    /// <summary>The hardware encoder's feature tier (Part B): temporal elision = the full chain, else the SVC temporal-layer engine. Ships the Part A default until the cache value changes.</summary>
    EncoderFeatureTier FeatureTier { get; }

    /// <summary>The hardware encoder's AV1 assessment (for the surfaced reason). Ships Forbidden until the cache value changes.</summary>
    Av1EncoderSupport Av1Support { get; }

    /// <summary>
    /// One coherent native-encoder readiness snapshot: frozen discretion + per-generation probe
    /// verdicts + the resolved <see cref="NativeEncoderCapability"/>. Written once per probe via a single
    /// atomic reference publish, so a concurrent reader always sees one complete outcome and can never pair
    /// one refresh's discretion with another's capability verdicts. The probe itself folds the union view.
    /// </summary>
    NativeEncoderStatus NativeNvenc { get; }

    /// <summary>
    /// The classified failure of the first command ever to attempt a real first-frame open in this
    /// process. Only the first-attempt outcome is recorded: process-global, written once-first-wins,
    /// so a concurrent later attempt can never clobber the recorded miss. Absent while no launch has
    /// failed (including before any attempt), after a startup clear, and after a successful first
    /// launch. Not persisted.
    /// </summary>
    EncoderToolStartFailure ToolStartFailure { get; }
}
