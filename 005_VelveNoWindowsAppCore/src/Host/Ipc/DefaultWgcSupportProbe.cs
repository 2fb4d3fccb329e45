/*
 * Reports whether Windows Graphics Capture is supported by delegating to the platform check, and
 * exposes one shared instance.
 */
using Windows.Graphics.Capture;

namespace VelveNo.WindowsApp.Core.Host.Ipc;

public sealed class DefaultWgcSupportProbe : IWgcSupportProbe
{
    public static readonly DefaultWgcSupportProbe Instance = new();

    public bool IsSupported()
    {
        return GraphicsCaptureSession.IsSupported();
    }
}
