// Stands in for the game's picture on screen (what Windows.Graphics.Capture would read from the game's window): the
// PNG/JPG images of the folder named by StandIns:Frames, in file-name order, read with OpenCvSharp into BGRA
// surfaces of one size (the first image's; the others are scaled to it).
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using OpenCvSharp;

namespace VelveNo.Agent.Linux;

public sealed class ImageFolderFrames(IOptions<StandInOptions> options)
{
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg"];

    public TimeSpan PerImage => TimeSpan.FromSeconds(options.Value.SecondsPerImage > 0 ? options.Value.SecondsPerImage : 1.0);

    /// <summary>The folder's images in file-name order; none when the folder is unset or missing.</summary>
    public List<string> Files()
    {
        var folder = options.Value.Frames;
        return string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
            ? []
            : Directory.EnumerateFiles(folder)
                .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal)
                .ToList();
    }

    /// <summary>Reads the folder now; throws when it holds no image, as a capture that sees no window fails.</summary>
    public IReadOnlyList<CpuSurface> Load()
    {
        var files = Files();
        var frames = new List<CpuSurface>(files.Count);
        foreach (var file in files)
        {
            using var image = Cv2.ImRead(file, ImreadModes.Color);
            if (image.Empty()) continue;
            using var bgra = new Mat();
            Cv2.CvtColor(image, bgra, ColorConversionCodes.BGR2BGRA);
            if (frames.Count > 0 && (bgra.Width != frames[0].Width || bgra.Height != frames[0].Height))
                Cv2.Resize(bgra, bgra, new Size(frames[0].Width, frames[0].Height));
            var bytes = new byte[bgra.Width * bgra.Height * 4];
            Marshal.Copy(bgra.Data, bytes, 0, bytes.Length);
            frames.Add(new CpuSurface(bgra.Width, bgra.Height, bytes));
        }
        return frames.Count > 0
            ? frames
            : throw new InvalidOperationException($"{StandInOptions.Section}:Frames ('{options.Value.Frames}') holds no PNG or JPG image to capture");
    }
}
