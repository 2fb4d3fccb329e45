using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.WindowsApp.Core.Shared.Gpu;

public interface ID3D11DeviceProvider
{
    // WinRT interface
    IDirect3DDevice WinRTDevice { get; }

    // Vortice.Direct3D11 interfaces
    ID3D11Device D3D11Device { get; }
    /// <summary>
    /// Device-bound objects go stale after DeviceRecreated and must be rebuilt from the new device.
    /// </summary>
    ID3D11DeviceContext ImmediateContext { get; }

    /// <summary>True once the device has been created successfully.</summary>
    bool IsValid { get; }

    // Capability queries
    bool IsCudaAvailable();
    /// <summary>
    /// Reports whether the device supports the NV12 format.
    /// </summary>
    bool SupportsNv12();

    /// <summary>
    /// Raised with the classified reason, which tells subscribers whether recovery is automatic.
    /// </summary>
    event Action<DeviceRemovedReason>? DeviceLost;
    /// <summary>
    /// Raised only after a successful recreate.
    /// </summary>
    event Action? DeviceRecreated;  // notify subscribers the device object was replaced

    /// <summary>
    /// Performs the <b>expensive probe</b> — reads the device-removed reason.
    /// Safe to call repeatedly; every entry point that returns a device must be
    /// gated on it.
    /// </summary>
    /// <returns><c>true</c> if the device is healthy.</returns>
    bool Validate() => TryValidate(out _);

    /// <summary>
    /// As <see cref="Validate"/>, reporting <i>why</i> a probe failed when it
    /// does. The reason is what separates a recoverable loss (<c>DXGI_ERROR_DEVICE_RESET</c>,
    /// WARP driver swap, D3DKMT ownership churn) from one that needs an adapter
    /// change to clear.
    /// </summary>
    bool TryValidate(out DeviceRemovedReason? reason);

    /// <summary>
    /// Tears down and recreates the device, raising <see cref="DeviceRecreated"/>
    /// on success so subscribers can rebuild device-bound resources (WGC frame
    /// pool, arenas, encoders). This is the auto-recovery path for device
    /// resets/hangs on a long-running recorder — never for ownership churn
    /// (<c>CurrentOwner is null</c>), which must not spin a re-acquire loop.
    /// </summary>
    /// <returns>
    /// <c>true</c> when the device is valid afterwards — including the case
    /// where it already was, so a caller acting on a stale observation cannot
    /// tear down a device that just recovered.
    /// </returns>
    Task<bool> RecreateAsync(CancellationToken ct = default);
}
