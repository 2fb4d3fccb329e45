using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Shared.Gpu;

/// <summary>
/// Eager, runtime-level GPU/WGC health — no vendor SDK, no device creation, no
/// recording. Created up front so the tray/status surface can show a persistent
/// warning, in the user's mental model, on a machine with no usable capture path.
///
/// The unavailable reason is process-stable: the underlying probes read static
/// system state (installed DLLs/drivers, laptop-vs-desktop display topology),
/// which cannot change without restarting the process to pick it up.
///
/// <para>This is an entitlement-shaped seam: the exact same
/// <see cref="IsAvailable"/> / <see cref="UnavailableReason"/> read is the one
/// the future licensing check consumes.</para>
/// </summary>
public interface IGraphicsDeviceStatus
{
    /// <summary>False only when the hardware capture path is definitively absent.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// <see cref="StatusReasons.GraphicsDeviceUnavailable"/> when
    /// <see cref="IsAvailable"/> is false; <c>null</c> when it is true.
    /// </summary>
    string? UnavailableReason { get; }
}
