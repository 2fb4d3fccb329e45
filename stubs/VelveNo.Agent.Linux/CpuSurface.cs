// Stands in for the captured GPU surface (a Windows.Graphics.Capture / D3D11 texture, which Linux lacks): a managed
// IDirect3DSurface holding one picture's BGRA bytes in memory, top row first, 4 bytes a pixel, no row padding.
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.Agent.Linux;

public sealed class CpuSurface(int width, int height, byte[] bgra) : IDirect3DSurface
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    /// <summary>The picture; shared by every frame that shows it, so it is never written after loading.</summary>
    public byte[] Bgra { get; } = bgra;

    public Direct3DSurfaceDescription Description => new()
    {
        Format = DirectXPixelFormat.B8G8R8A8UIntNormalized,
        Width = Width,
        Height = Height,
        MultisampleDescription = new Direct3DMultisampleDescription { Count = 1, Quality = 0 },
    };

    public void Dispose()
    {
    }
}
