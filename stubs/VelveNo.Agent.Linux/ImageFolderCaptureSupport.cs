// Stands in for the Windows.Graphics.Capture support check (DefaultWgcSupportProbe, GraphicsCaptureSession.IsSupported,
// which needs WinRT): capture here is the image-folder stand-in, supported when its folder holds images to show.
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Host.Ipc;

namespace VelveNo.Agent.Linux;

public sealed class ImageFolderCaptureSupport(IOptions<StandInOptions> options) : IWgcSupportProbe
{
    public bool IsSupported()
        => options.Value.Frames is { } folder && Directory.Exists(folder)
           && Directory.EnumerateFiles(folder).Any(f => Path.GetExtension(f).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg");
}
