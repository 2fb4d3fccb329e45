namespace VelveNo.WindowsApp.Core.Shared.Gpu;

/// <summary>
/// Classification of why a D3D11 device was removed, derived from the HRESULT of
/// the probe that detected it. Drives the reaction in <c>GpuMemoryMonitor</c>:
/// <c>Reset</c> and <c>Hung</c> auto-recreate; <c>Removed</c> and
/// <c>InternalError</c> can only be cleared by an adapter change, so they fail
/// the session instead.
/// </summary>
public enum DeviceRemovedReason
{
    /// <summary>
    /// Unknown covers an HRESULT that matches none of the listed removal codes.
    /// </summary>
    Unknown,

    /// <summary>DXGI_ERROR_DEVICE_RESET — recoverable by recreating the device.</summary>
    Reset,

    /// <summary>DXGI_ERROR_DEVICE_HUNG — recoverable by recreating the device.</summary>
    Hung,

    /// <summary>DXGI_ERROR_DEVICE_REMOVED — requires an adapter/driver change.</summary>
    Removed,

    /// <summary>DXGI_ERROR_DRIVER_INTERNAL_ERROR — requires an adapter/driver change.</summary>
    InternalError,
}
