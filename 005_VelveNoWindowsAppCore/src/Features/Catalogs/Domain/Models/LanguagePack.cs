using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// One title's language pack: the alias vocabulary for a language. Targets are
/// canonical ids; aliases are the surface forms shown in game.
/// </summary>
public sealed class LanguagePack
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("language")]
    public string Language { get; set; } = string.Empty;

    [JsonPropertyName("pack_version")]
    public string PackVersion { get; set; } = string.Empty;

    /// <summary>
    /// Keys are canonical ids compared ordinally, so ids that differ only in case are kept as
    /// separate entries.
    /// </summary>
    [JsonPropertyName("modes")]
    public Dictionary<string, List<LanguagePackEntry>> Modes { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Mode variant qualifiers keyed by variant id.
    /// </summary>
    [JsonPropertyName("mode_variants")]
    public Dictionary<string, LanguagePackQualifiers> ModeVariants { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("maps")]
    public Dictionary<string, List<LanguagePackEntry>> Maps { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("playlists")]
    public Dictionary<string, List<LanguagePackEntry>> Playlists { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("terms")]
    public Dictionary<string, List<LanguagePackEntry>> Terms { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("patterns")]
    public Dictionary<string, List<LanguagePackEntry>> Patterns { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Per-pack last update stamp.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Default evidence applied to any alias that does not carry its own evidence.
    /// </summary>
    [JsonPropertyName("default_evidence")]
    public string? DefaultEvidence { get; set; }

    /// <summary>
    /// Properties not mapped to a member, kept as raw JSON.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    [JsonIgnore]
    public string Key => Title + "." + Language;

    /// <summary>
    /// Order is modes, maps, playlists, terms, patterns, then mode variants. For each alias, its
    /// own Evidence takes precedence over the pack's DefaultEvidence.
    /// </summary>
    public IEnumerable<LanguagePackEntryRef> Entries()
    {
        foreach (var (section, dict) in new[]
        {
            ("modes", Modes), ("maps", Maps), ("playlists", Playlists),
            ("terms", Terms), ("patterns", Patterns),
        })
        {
            foreach (var (id, entries) in dict)
            {
                // Null entry lists from JSON are treated as empty.
                foreach (var entry in entries ?? [])
                {
                    yield return new LanguagePackEntryRef(section, id, null, entry, entry.Evidence ?? DefaultEvidence);
                }
            }
        }

        foreach (var (variant, qualifiers) in ModeVariants)
        {
            // A null qualifiers object yields nothing rather than throwing.
            foreach (var entry in qualifiers?.Prefix ?? [])
            {
                yield return new LanguagePackEntryRef("mode_variants", variant, "prefix", entry, entry.Evidence ?? DefaultEvidence);
            }

            foreach (var entry in qualifiers?.Suffix ?? [])
            {
                yield return new LanguagePackEntryRef("mode_variants", variant, "suffix", entry, entry.Evidence ?? DefaultEvidence);
            }
        }
    }

    /// <summary>
    /// Keeps only entries whose own evidence is non-empty and differs from the pack default. An
    /// entry that merely restates the default is excluded.
    /// </summary>
    public IEnumerable<LanguagePackEntryRef> EntriesWithOwnEvidence() =>
        Entries()
            .Where(e => !string.IsNullOrEmpty(e.Entry.Evidence) &&
                        !string.Equals(e.Entry.Evidence, DefaultEvidence, StringComparison.Ordinal));
}

/// <summary>
/// One alias entry: the alias value and an optional evidence note.
/// </summary>
[JsonConverter(typeof(LanguagePackEntryJsonConverter))]
public sealed record LanguagePackEntry(string Value, string? Evidence = null)
{
}

/// <summary>
/// A mode variant's aliases: <c>prefix</c> fragments stand before the base mode,
/// <c>suffix</c> fragments follow it.
/// </summary>
public sealed class LanguagePackQualifiers
{
    [JsonPropertyName("prefix")]
    public List<LanguagePackEntry> Prefix { get; set; } = [];

    [JsonPropertyName("suffix")]
    public List<LanguagePackEntry> Suffix { get; set; } = [];
}
