using System.Reflection;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// The product's own artwork, compiled into the assembly as a resource rather than shipped as a
/// loose file beside it.
/// </summary>
public static class ReelBrandAssets
{
    /// <summary>
    /// Extracted rather than streamed: ffmpeg overlays a file path, exactly as it does for the
    /// keyboard and mouse frames it composites over the reel.
    /// </summary>
    public static async Task WriteLogoAsync(string path, CancellationToken ct = default)
    {
        await using var source = OpenLogo();
        // File.Create replaces any existing file at the path.
        await using var destination = File.Create(path);
        await source.CopyToAsync(destination, ct);
    }

    /// <summary>
    /// The caller owns and must dispose the returned stream. It throws instead of returning null
    /// when the resource is not in the assembly.
    /// </summary>
    public static Stream OpenLogo() =>
        typeof(ReelBrandAssets).Assembly.GetManifestResourceStream("VelveNo.ReelLogo.png")
        ?? throw new InvalidOperationException("The reel logo is missing from this build.");
}
