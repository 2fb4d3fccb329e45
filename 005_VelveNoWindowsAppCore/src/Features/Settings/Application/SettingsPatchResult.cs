/*
 * Collects the outcome of applying a settings patch: a success flag with an optional reason, plus
 * per-path sets of clamped paths, effective JSON values and errors. Results are built through Ok
 * or Fail and the chaining Add methods. Partial results are combined with Merge, which ANDs the
 * success flags and unions the per-path entries.
 */
using System.Collections.Generic;
using System.Text.Json;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Result of applying a settings patch
/// </summary>
public sealed class SettingsPatchResult
{
    public bool Success { get; init; }
    public string? Reason { get; init; }
    
    /// <summary>
    /// A set, so adding the same path twice records it once.
    /// </summary>
    private readonly HashSet<string> _clampedPaths = new();
    public IReadOnlyCollection<string> ClampedPaths => _clampedPaths;
    
    private readonly Dictionary<string, string> _effectiveValues = new();
    public IReadOnlyDictionary<string, string> EffectiveValues => _effectiveValues;
    
    private readonly Dictionary<string, string> _pathErrors = new();
    public IReadOnlyDictionary<string, string> PathErrors => _pathErrors;
    
    public SettingsPatchResult AddClamped(string path)
    {
        _clampedPaths.Add(path);
        return this;
    }
    
    public SettingsPatchResult AddEffective(string path, string jsonValue)
    {
        // Indexer assignment: a second value for the same path replaces the first instead of
        // throwing, so the last call wins; AddPathError behaves the same way.
        _effectiveValues[path] = jsonValue;
        return this;
    }
    
    public SettingsPatchResult AddPathError(string path, string error)
    {
        _pathErrors[path] = error;
        return this;
    }
    
    public static SettingsPatchResult Ok(
        IEnumerable<KeyValuePair<string, string>>? effectiveValues = null,
        IEnumerable<string>? clampedPaths = null)
    {
        // Ok never sets Reason, and Fail never adds effective or clamped entries.
        var result = new SettingsPatchResult { Success = true };
        
        if (effectiveValues != null)
        {
            foreach (var kvp in effectiveValues)
            {
                result.AddEffective(kvp.Key, kvp.Value);
            }
        }
        
        if (clampedPaths != null)
        {
            foreach (var path in clampedPaths)
            {
                result.AddClamped(path);
            }
        }
        
        return result;
    }
    
    public static SettingsPatchResult Fail(string reason, IEnumerable<KeyValuePair<string, string>>? pathErrors = null)
    {
        var result = new SettingsPatchResult { Success = false, Reason = reason };
        
        if (pathErrors != null)
        {
            foreach (var kvp in pathErrors)
            {
                result.AddPathError(kvp.Key, kvp.Value);
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Folds other's entries into this instance first, then copies them into a fresh result, so
    /// both this object and the returned one hold the union; on a shared path other's value wins.
    /// Success is true only if both are. The reason is other's when other failed and has one,
    /// otherwise this one's: this Ok plus other Fail("limit") gives Success false and Reason
    /// "limit".
    /// </summary>
    public SettingsPatchResult Merge(SettingsPatchResult other)
    {
        foreach (var path in other._clampedPaths)
            _clampedPaths.Add(path);
        foreach (var kvp in other._effectiveValues)
            _effectiveValues[kvp.Key] = kvp.Value;
        foreach (var kvp in other._pathErrors)
            _pathErrors[kvp.Key] = kvp.Value;
        
        return new SettingsPatchResult
        {
            Success = Success && other.Success,
            Reason = other.Success ? Reason : (other.Reason ?? Reason)
        }.TransferBackingStores(this);
    }

    /// <summary>
    /// Fills the new result's empty stores from source, because readonly collections cannot be
    /// assigned in an object initializer.
    /// </summary>
    private SettingsPatchResult TransferBackingStores(SettingsPatchResult source)
    {
        foreach (var path in source._clampedPaths)
            _clampedPaths.Add(path);
        foreach (var kvp in source._effectiveValues)
            _effectiveValues[kvp.Key] = kvp.Value;
        foreach (var kvp in source._pathErrors)
            _pathErrors[kvp.Key] = kvp.Value;
        return this;
    }
}
