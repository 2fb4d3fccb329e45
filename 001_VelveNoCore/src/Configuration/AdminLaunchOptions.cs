namespace VelveNo.Core.Configuration;

/// <summary>
/// Lists pinned in configuration so internal/admin traffic can be told apart
/// from real users.
/// </summary>
public sealed class AdminLaunchOptions
{
    public const string ConfigurationSection = "AdminLaunch";

    /// <summary>Exact client IPs (string form); entries may hold several, separated by ',' or ';'.</summary>
    public string[] ExcludedIps { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Email domains, case-insensitive, with any leading '@' ignored.
    /// </summary>
    public string[] InternalEmailDomains { get; set; } = Array.Empty<string>();

    /// <summary>Email substrings, case-insensitive.</summary>
    public string[] InternalEmailContains { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> EffectiveExcludedIps =>
        Clean(ExcludedIps.SelectMany(e => (e ?? string.Empty).Split([',', ';'])), lower: false);

    public IReadOnlyList<string> EffectiveInternalEmailDomains =>
        Clean(InternalEmailDomains.Select(d => (d ?? string.Empty).Trim().TrimStart('@')), lower: true);

    public IReadOnlyList<string> EffectiveInternalEmailContains =>
        Clean(InternalEmailContains, lower: true);

    /// <summary>
    /// Removes null and blank entries, optionally lower-cases the rest, then removes duplicates by
    /// ordinal comparison. Duplicates that differ only in case survive when lower is false.
    /// </summary>
    private static List<string> Clean(IEnumerable<string> values, bool lower) =>
        values.Select(v => (v ?? string.Empty).Trim())
            .Where(v => v.Length > 0)
            .Select(v => lower ? v.ToLowerInvariant() : v)
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
