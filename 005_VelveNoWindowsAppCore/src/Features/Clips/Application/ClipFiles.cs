using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>Names clips a player will recognise, and holds the sidecar.</summary>
public static partial class ClipFiles
{
    private const int MaxNameLength = 60;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>"45-4 (3).mp4": the player's words, with numeric timestamps shown only for unlabelled clips.</summary>
    public static string UniqueClipPath(string directory, string label, int startMs, int endMs)
    {
        // The numbers were only ever the fallback; a named clip no longer repeats a round in its filename.
        var stem = SanitizeName(label) ?? $"{startMs}-{endMs}";
        var path = Path.Combine(directory, stem + ".mp4");
        // The loop checks the sidecar and poster names as well as the clip, so a new clip never
        // inherits another clip's leftover .json or .jpg.
        for (var suffix = 2; File.Exists(path) || File.Exists(ClipFiles.SidecarPath(path)) || File.Exists(PosterPath(path)); suffix++)
            path = Path.Combine(directory, $"{stem} ({suffix}).mp4");
        return path;
    }

    // Strip what Windows forbids, fold whitespace, and keep the tail short enough that
    // the directory row can still show the "(2)" that disambiguates two same-named clips.
    public static string? SanitizeName(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return null;
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new StringBuilder(label.Length);
        foreach (var c in label.Trim())
            clean.Append(invalid.Contains(c) || char.IsControl(c) ? ' ' : c);
        var folded = CollapseWhitespace().Replace(clean.ToString(), " ").Trim().TrimEnd('.');
        // The cut can leave a trailing space, which is trimmed again; trailing dots are removed
        // only before the cut, so a cut that ends on a dot keeps it.
        if (folded.Length > MaxNameLength) folded = folded[..MaxNameLength].TrimEnd();
        // A label made only of forbidden or control characters folds to empty and returns null, so
        // the caller falls back to the numeric stem.
        return folded.Length == 0 ? null : folded;
    }

    public static string SidecarPath(string clipPath) => clipPath + ".json";

    // Where a clean share copy keeps the source it was muted from: a sibling folder beside the visible clip.
    public static string CleanSourcePath(string visible)
        => Path.Combine(Path.GetDirectoryName(visible)!, ".share-sources", Path.GetFileName(visible));

    /// <summary>What to upload for an exported clip: the visible clip, or for version 1 sidecars the clean copy
    /// beside it; nothing for newer versions or when the file is missing.</summary>
    public static string? ShareSourcePath(string visible)
    {
        var sidecar = TryReadSidecar(visible);
        // A sidecar naming a clean-source version above 1 yields nothing to upload, even when the
        // visible file exists.
        if (sidecar?.CleanSourceVersion is > 1) return null;
        // With no sidecar, or one that cannot be read, the visible clip itself is the upload
        // source.
        var path = sidecar?.CleanSourceVersion == 1 ? CleanSourcePath(visible) : visible;
        return File.Exists(path) ? path : null;
    }

    /// <summary>The full clip path only when it is an .mp4 one folder below the clips root; otherwise null.</summary>
    public static string? OwnedClipPath(string root, string clipPath)
    {
        if (string.IsNullOrWhiteSpace(clipPath) || string.IsNullOrWhiteSpace(root)) return null;
        string full;
        string clips;
        try
        {
            full = Path.GetFullPath(clipPath);
            clips = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        if (!string.Equals(Path.GetExtension(full), ".mp4", StringComparison.OrdinalIgnoreCase)) return null;
        var directory = Path.GetDirectoryName(full);
        // The parent of the file's own folder must equal the root, so a clip sitting directly in
        // the root, or two folders down, is rejected.
        var parent = directory is null ? null : Path.GetDirectoryName(directory);
        if (parent is null || !string.Equals(Path.TrimEndingDirectorySeparator(parent), clips, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    /// <summary>
    /// The poster replaces ".mp4" with ".jpg", while the sidecar appends ".json" to the full name,
    /// giving "a.mp4.json".
    /// </summary>
    public static string PosterPath(string clipPath) => Path.ChangeExtension(clipPath, ".jpg");

    public static void WriteSidecar(string clipPath, ClipSidecar sidecar)
        => File.WriteAllText(SidecarPath(clipPath), JsonSerializer.Serialize(sidecar, JsonOptions));

    /// <summary>
    /// Written without a byte order mark, so the first filter in the script is not read with a BOM
    /// glued to its name.
    /// </summary>
    public static void WriteFilterScript(string path, string filterGraph)
        => File.WriteAllText(path, filterGraph, new UTF8Encoding(false));

    public static ClipSidecar? TryReadSidecar(string clipPath)
    {
        try
        {
            var path = SidecarPath(clipPath);
            return File.Exists(path) ? JsonSerializer.Deserialize<ClipSidecar>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>ffmpeg reports the rendered clip's Duration — the truth, not the marks the player drew.</summary>
    public static int? ParseDurationMs(string ffmpegReport)
    {
        var match = DurationLine().Match(ffmpegReport);
        if (!match.Success) return null;

        // "Duration: 01:02:03.45" gives 3600 + 120 + 3.45 = 3723.45 s, returned as 3723450 ms.
        var seconds = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
                    + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                    + double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        return (int)Math.Round(seconds * 1000);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex CollapseWhitespace();

    [GeneratedRegex(@"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)")]
    private static partial Regex DurationLine();

}
