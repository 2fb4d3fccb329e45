// Stands in for the Windows.Graphics.Capture support check (DefaultWgcSupportProbe, GraphicsCaptureSession.IsSupported,
// which needs WinRT): capture here is the image-folder stand-in, supported when its folder holds images to show.
using VelveNo.WindowsApp.Core.Host.Ipc;

namespace VelveNo.Agent.Linux;

public sealed class ImageFolderCaptureSupport(ImageFolderFrames frames) : IWgcSupportProbe
{
    public bool IsSupported() => frames.Files().Count > 0;
}
