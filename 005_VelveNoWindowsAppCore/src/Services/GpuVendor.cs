namespace VelveNo.WindowsApp.Core.Services;

/// <summary>
/// Vendor of the GPU backing the active D3D11 renderer, as inferred from the
/// adapter's DXGI description and PCI vendor ID. Used to pick a hardware encoder
/// per vendor (e.g. NVENC on NVIDIA) instead of always picking NVENC.
/// </summary>
public enum GpuVendor
{
    /// <summary>
    /// Picks the hardware encoder to use; any vendor not listed here maps to Software.
    /// </summary>
    Nvidia,
    Amd,
    Intel,

    /// <summary>
    /// A software (WARP) device, or one whose vendor we don't recognise.
    /// Hardware encoders must be skipped and the safe software path used.
    /// </summary>
    Software,
}
