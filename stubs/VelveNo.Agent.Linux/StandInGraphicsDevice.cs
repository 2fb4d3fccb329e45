// Stands in for the graphics adapter and its D3D11 device (D3D11DeviceProvider: d3d11, dxgi, WinRT), which Linux
// lacks: the graphics device status reports "available", so sessions may start; no D3D11 device is ever created
// (IsValid stays false and asking for the device throws), since the capture, OCR and encoder stand-ins work on CPU
// memory.
using VelveNo.WindowsApp.Core.Shared.Gpu;
using Vortice.Direct3D11;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.Agent.Linux;

public sealed class StandInGraphicsDevice : ID3D11DeviceProvider, IGraphicsDeviceStatus
{
    public const string Name = "VelveNo Linux stand-in adapter (CPU frames, no GPU)";

    public bool IsAvailable => true;

    public string? UnavailableReason => null;

    public bool IsValid => false;

    public IDirect3DDevice WinRTDevice => throw NoDevice();

    public ID3D11Device D3D11Device => throw NoDevice();

    public ID3D11DeviceContext ImmediateContext => throw NoDevice();

    public event Action<DeviceRemovedReason>? DeviceLost { add { } remove { } }

    public event Action? DeviceRecreated { add { } remove { } }

    public bool IsCudaAvailable() => false;

    public bool SupportsNv12() => false;

    public bool TryValidate(out DeviceRemovedReason? reason)
    {
        reason = null;
        return false;
    }

    public Task<bool> RecreateAsync(CancellationToken ct = default) => Task.FromResult(false);

    private static NotSupportedException NoDevice() => new($"{Name}: there is no D3D11 device on this machine");
}
