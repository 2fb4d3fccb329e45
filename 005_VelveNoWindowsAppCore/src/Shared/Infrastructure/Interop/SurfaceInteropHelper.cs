using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure.Interop;

/// <summary>
/// Moves between the WinRT <see cref="IDirect3DSurface"/> that capture hands out and the D3D11
/// texture underneath it (IDirect3DDxgiInterfaceAccess), and back (d3d11's
/// CreateDirect3D11SurfaceFromDXGISurface).
/// </summary>
public static unsafe class SurfaceInteropHelper
{
    private static readonly Guid IidDxgiInterfaceAccess = typeof(IDirect3DDxgiInterfaceAccess).GUID;
    private static readonly Guid IidTexture2D = typeof(ID3D11Texture2D).GUID;

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11SurfaceFromDXGISurface(nint dxgiSurface, out nint graphicsSurface);

    /// <summary>
    /// The texture behind a capture surface. The caller owns the returned reference and disposes it.
    /// </summary>
    public static ID3D11Texture2D GetD3D11TextureFromDirect3DSurface(IDirect3DSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        nint unknown = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        nint access = 0;
        try
        {
            var iid = IidDxgiInterfaceAccess;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in iid, out access));
            var textureIid = IidTexture2D;
            nint texture;
            // IDirect3DDxgiInterfaceAccess::GetInterface is the first method after IUnknown.
            var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(void***)access)[3];
            Marshal.ThrowExceptionForHR(getInterface(access, &textureIid, &texture));
            return new ID3D11Texture2D(texture);
        }
        finally
        {
            if (access != 0) Marshal.Release(access);
            MarshalInterface<IDirect3DSurface>.DisposeAbi(unknown);
        }
    }

    /// <summary>A WinRT surface over a D3D11 texture; the surface holds its own texture reference.</summary>
    public static IDirect3DSurface CreateDirect3DSurfaceFromTexture(ID3D11Texture2D texture)
    {
        ArgumentNullException.ThrowIfNull(texture);
        using var dxgiSurface = texture.QueryInterface<IDXGISurface>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface.NativePointer, out var inspectable));
        try
        {
            return MarshalInterface<IDirect3DSurface>.FromAbi(inspectable);
        }
        finally
        {
            Marshal.Release(inspectable);
        }
    }
}
