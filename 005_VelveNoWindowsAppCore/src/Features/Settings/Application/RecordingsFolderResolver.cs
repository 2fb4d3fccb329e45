using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Decides which folder a recording should be written into, given the folder the
/// user configured and whether that folder can actually be written to right now.
///
/// <para>
/// When the configured folder cannot be written, recordings go to the fallback
/// folder instead. The verdict is cached for the configured folder and re-probed
/// after <see cref="RecheckAfter"/>, so the choice is made (and logged) once per
/// verdict rather than once per recording.
/// </para>
/// </summary>
public sealed class RecordingsFolderResolver
{
    /// <summary>
    /// How long a folder's verdict is trusted before it is re-probed.
    /// </summary>
    internal static readonly TimeSpan RecheckAfter = TimeSpan.FromMinutes(5);

    private readonly Func<string, Exception?> _probe;
    private readonly IClock _clock;
    private readonly ILogger<RecordingsFolderResolver> _logger;
    private readonly string _fallbackRoot;

    private readonly object _gate = new();
    private string? _checkedPath;
    /// <summary>
    /// Starts as writable so the first refusal logs its warning.
    /// </summary>
    private bool _writable = true;
    private DateTimeOffset _checkedAt;

    public RecordingsFolderResolver(IClock clock, ILogger<RecordingsFolderResolver> logger)
        : this(clock, logger, ProbeWrite, fallbackRoot: null)
    {
    }

    internal RecordingsFolderResolver(
        IClock clock,
        ILogger<RecordingsFolderResolver> logger,
        Func<string, Exception?> probe,
        string? fallbackRoot)
    {
        _clock = clock;
        _logger = logger;
        _probe = probe;
        // A null fallback uses the application's data folder.
        _fallbackRoot = fallbackRoot ?? FallbackRoot;
    }

    /// <summary>
    /// The folder used when the configured one cannot be written: "Recordings"
    /// under the application's data folder.
    /// </summary>
    public static string FallbackRoot => AppPaths.Combine("Recordings");

    /// <summary>
    /// The folder name used under a bare drive root, taken from the default
    /// recordings root.
    /// </summary>
    internal static string RecordingsFolderName
    {
        get
        {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(AppPaths.DefaultRecordingsRoot));
            // Falls back to a fixed name when the default root has no last segment, e.g. a bare
            // drive.
            return string.IsNullOrWhiteSpace(name) ? "VelveNo" : name;
        }
    }

    /// <summary>
    /// Maps a path that is the root of a drive to a named folder on that drive,
    /// so recordings are not written straight into the drive root. Any other path
    /// is returned unchanged.
    /// </summary>
    public static string OffDriveRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        var fullPath = path.Trim()
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // Relative paths pass through untouched.
        if (!Path.IsPathFullyQualified(fullPath))
        {
            // Not an absolute path, so there is no drive root in it.
            return path;
        }

        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal) ||
            root.StartsWith("//", StringComparison.Ordinal))
        {
            // A UNC path belongs to a server or share, not to a drive.
            return path;
        }

        if (!string.Equals(
                Path.TrimEndingDirectorySeparator(fullPath),
                Path.TrimEndingDirectorySeparator(root),
                StringComparison.OrdinalIgnoreCase))
        {
            // Already a folder below the drive root.
            return path;
        }

        // For example "D:\" or "D:" as a fully qualified root becomes "D:\" joined with the
        // recordings folder name.
        return Path.Combine(root, RecordingsFolderName);
    }

    /// <summary>
    /// Resolves the folder a recording should be written into.
    /// </summary>
    /// <param name="configuredPath">The folder the user configured.</param>
    /// <returns>
    /// <paramref name="configuredPath"/> and <c>null</c> when it is writable (or it
    /// is the fallback folder), otherwise the fallback folder and the folder the user
    /// configured.
    /// </returns>
    public (string Directory, string? UnswapTo) Resolve(string configuredPath)
    {
        lock (_gate)
        {
            var now = _clock.UtcNow;
            var configuredIsKnown = SameFolder(_checkedPath, configuredPath);

            // A new configured folder is probed at once; the same folder is probed again only
            // after RecheckAfter.
            if (!configuredIsKnown || now - _checkedAt >= RecheckAfter)
            {
                // The fallback folder is never probed as a configured folder; it counts as
                // writable.
                var probe = SameFolder(configuredPath, _fallbackRoot)
                    ? null
                    : _probe(configuredPath);

                if (probe is not null)
                {
                    // Switching only helps if the fallback itself accepts writes.
                    var fallback = _probe(_fallbackRoot);
                    if (fallback is not null)
                    {
                        // Nothing we can do beats writing somewhere worse. Surface it
                        // once per verdict rather than once per recording.
                        _logger.LogError(
                            fallback,
                            "Recordings folder {Configured} is not writable ({Type}) and neither is the fallback {Fallback}; " +
                            "keeping the configured folder",
                            configuredPath, probe.GetType().Name, _fallbackRoot);
                        // When both refuse, the configured folder is treated as writable so
                        // recordings do not move to a folder that also fails.
                        probe = null;
                    }
                }

                var writable = probe is null;
                // Warns on a change from writable to not writable, or when a new folder is found
                // not writable; repeat verdicts stay quiet.
                if (!writable && (_writable || !configuredIsKnown))
                {
                    // Say it once when the decision is first taken, so a bug report
                    // carries the cause rather than only the symptom.
                    _logger.LogWarning(
                        probe,
                        "VelveNo can't write to the recordings folder {Configured} ({Type}); recording to {Fallback} " +
                        "instead. Windows Security's Controlled folder access is the usual cause.",
                        configuredPath, probe!.GetType().Name, _fallbackRoot);
                }
                else if (writable && !_writable && configuredIsKnown)
                {
                    _logger.LogInformation(
                        "Recordings folder {Configured} is writable again; recording there",
                        configuredPath);
                }

                // Stored for every probe, so the verdict always belongs to the last folder probed.
                _checkedPath = configuredPath;
                _checkedAt = now;
                _writable = writable;
            }

            return _writable
                ? (configuredPath, null)
                : (_fallbackRoot, configuredPath);
        }
    }

    /// <summary>
    /// The folder the recorder is sending files to right now, without provoking a
    /// probe: the fallback folder when the last verdict for
    /// <paramref name="configuredPath"/> was "not writable".
    /// </summary>
    public string Current(string configuredPath)
    {
        lock (_gate)
        {
            // A verdict for another folder does not apply; the configured folder is returned.
            return !_writable && SameFolder(_checkedPath, configuredPath)
                ? _fallbackRoot
                : configuredPath;
        }
    }

    private static bool SameFolder(string? a, string? b)
    {
        if (a is null || b is null)
        {
            return false;
        }

        // Ordinal case-insensitive compare of trimmed paths, so "C:\Rec\" and "c:\rec" match.
        return string.Equals(
            Path.TrimEndingDirectorySeparator(a.Trim()),
            Path.TrimEndingDirectorySeparator(b.Trim()),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the folder and writes a marker file into it. Returns the exception
    /// when the write is refused, otherwise <c>null</c>.
    /// </summary>
    internal static Exception? ProbeWrite(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);

            var probe = Path.Combine(
                folder,
                $".velveno-write-check-{Guid.NewGuid():N}.tmp");

            // DeleteOnClose removes the file the moment the handle closes.
            using var _ = new FileStream(
                probe,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose);

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return ex;
        }
    }
}
