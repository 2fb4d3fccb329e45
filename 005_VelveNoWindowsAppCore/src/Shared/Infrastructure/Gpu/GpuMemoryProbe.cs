using Vortice.DXGI;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure.Gpu;

/// <summary>
/// Reads this process's local video memory use and budget on the agent's adapter
/// (IDXGIAdapter3.QueryVideoMemoryInfo). Fails, rather than creating the device, while there is none.
/// </summary>
public sealed class GpuMemoryProbe : IGpuMemoryProbe
{
    private readonly ID3D11DeviceProvider _devices;
    private readonly ILogger<GpuMemoryProbe> _logger;

    public GpuMemoryProbe(ID3D11DeviceProvider devices, ILogger<GpuMemoryProbe> logger)
    {
        _devices = devices;
        _logger = logger;
    }

    public bool TryRead(out GpuMemorySample sample)
    {
        sample = default;
        if (!_devices.IsValid) return false;

        try
        {
            using var dxgiDevice = _devices.D3D11Device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            using var adapter3 = adapter.QueryInterfaceOrNull<IDXGIAdapter3>();
            if (adapter3 is null) return false;

            var info = adapter3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
            sample = new GpuMemorySample(info.CurrentUsage, info.Budget);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "GPU memory query failed");
            return false;
        }
    }
}
