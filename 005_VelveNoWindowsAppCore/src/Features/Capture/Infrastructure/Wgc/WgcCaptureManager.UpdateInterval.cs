using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using WinRT;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// GraphicsCaptureSession.MinUpdateInterval, reached through IGraphicsCaptureSession5 directly:
/// the property exists only on newer Windows builds, so it is read and written through the raw
/// interface, and an older build simply reports it as unavailable.
/// </summary>
public sealed partial class WgcCaptureManager
{
    // IInspectable takes six slots; get_MinUpdateInterval is the seventh method, put the eighth.
    private const int GetMinUpdateIntervalSlot = PutMinUpdateIntervalSlot - 1;

    private static unsafe TimeSpan? TryGetMinUpdateInterval(GraphicsCaptureSession session)
    {
        var session5 = QuerySession5(session);
        if (session5 == 0) return null;
        try
        {
            long ticks;
            var get = (delegate* unmanaged[Stdcall]<nint, long*, int>)(*(void***)session5)[GetMinUpdateIntervalSlot];
            return get(session5, &ticks) >= 0 ? TimeSpan.FromTicks(ticks) : null;
        }
        finally
        {
            Marshal.Release(session5);
        }
    }

    private static unsafe bool TrySetMinUpdateInterval(GraphicsCaptureSession session, TimeSpan interval)
    {
        var session5 = QuerySession5(session);
        if (session5 == 0) return false;
        try
        {
            var put = (delegate* unmanaged[Stdcall]<nint, long, int>)(*(void***)session5)[PutMinUpdateIntervalSlot];
            return put(session5, interval.Ticks) >= 0;
        }
        finally
        {
            Marshal.Release(session5);
        }
    }

    /// <summary>The session's IGraphicsCaptureSession5 pointer (caller releases), or 0 when the build lacks it.</summary>
    private static nint QuerySession5(GraphicsCaptureSession session)
    {
        var unknown = ((IWinRTObject)session).NativeObject.ThisPtr;
        var iid = IID_IGraphicsCaptureSession5;
        return Marshal.QueryInterface(unknown, in iid, out var session5) >= 0 ? session5 : 0;
    }
}
