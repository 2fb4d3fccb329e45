namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;

/// <summary>
/// Centralizes "is this a valid settings path?" so a single source of truth
/// guards every settings code path — load, save, JSON import, and UI bind.
/// It was introduced in response to drift between the
/// <c>SettingsViewModel</c> hardcoded switch and the <c>VelveNoAppSettings</c>
/// POCOs, which let settings round-trips silently lose values for any
/// uncovered path.
/// </summary>
public interface ISettingsPathValidator
{
    /// <summary>
    /// Whether <paramref name="pointer"/> is a known settings path.
    /// On a false return, <paramref name="error"/> describes why
    /// (empty pointer, unknown path, etc.).
    /// </summary>
    bool IsValidPath(string pointer, out string error);

    /// <summary>
    /// Runtime type of the value at <paramref name="pointer"/>. Returns
    /// <c>typeof(object)</c> when the pointer names a valid container with
    /// no recorded leaf type. Throws <see cref="ArgumentException"/> on
    /// unknown paths so callers cannot accidentally serialise to JSON
    /// based on a typo.
    /// </summary>
    Type GetPathType(string pointer);

    /// <summary>
    /// Validates a batch of (pointer, value) pairs and returns the list
    /// of which ones failed plus their reasons. Used by SettingsViewModel
    /// before save/import to bail early on a bad batch.
    /// </summary>
    bool ValidateBatch(
        IEnumerable<(string Path, object? Value)> operations,
        out Dictionary<string, string> errors);

    /// <summary>
    /// Returns the schema as a dictionary of paths → metadata for debugging.
    /// Reflects the current state of <see cref="VelveNoAppSettings"/>, plus
    /// any runtime extensions registered after construction.
    /// </summary>
    IReadOnlyDictionary<string, SettingsPathValidator.PathMetadata> Schema { get; }

    /// <summary>
    /// Returns the settings schema as a nested dictionary for JSON dump
    /// and Settings Inspector rendering. Pure debug surface — never on
    /// any hot path.
    /// </summary>
    Dictionary<string, object> GetSettingsSchema();
}
