using VelveNo.Models.DTO.GameStats;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelveNo.Models.Mapping;

/// <summary>
/// Which figures the client could not tell apart from zero.
///
/// The map is the agent's word for what it knows about each figure. A name with a reason is
/// one it read and chose not to show; a name without one is one it did not read. The value is
/// a fixed token, never free text.
/// </summary>
public static class DegradedMetrics
{
    /// <summary>
    /// Allows the empty string, so a name-only marker with an empty reason passes; names are
    /// refused as blank before this check.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"^[A-Za-z0-9_.:-]*$", RegexOptions.CultureInvariant);

    /// <summary>The most names one match may mark.</summary>
    public const int MaxEntries = 8;

    /// <summary>The longest one name may be.</summary>
    public const int MaxKeyLength = 64;

    /// <summary>The longest one reason may be once parsed; a longer one is cut to this.</summary>
    public const int MaxValueLength = 128;

    /// <summary>
    /// The longest the stored <c>degraded_metrics</c> column is allowed to be.
    /// </summary>
    public const int MaxColumnLength = 2048;

    /// <summary>The death count, the one <see cref="HidesDeaths"/> recognises.</summary>
    public const string Deaths = "deaths";

    /// <summary>The assist count, the one <see cref="HidesAssists"/> recognises.</summary>
    public const string Assists = "assists";

    /// <summary>Either spelling of the kill count.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> KillsNames =
        new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal) { "eliminations", "kills" };

    /// <summary>
    /// Every metric id each count feeds; a marked count taints all of them.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string[]> DerivedFrom =
        new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["kills"] = new[]
            {
                "out.kd",
                "gf.win_rate",
                "out.kills_per_10",
                "out.kills_per_round",
                "gf.headshot_kill_rate",
                "gf.ttk_ms",
                "gf.gunfights_won_pct",
                "gf.survived_pct",
                "gf.first_shot_pct",
                "gf.trade_rate",
                "out.kill_streak",
            },
            ["deaths"] = new[]
            {
                "out.kd",
                "gf.win_rate",
                "out.survival_rate",
                "out.kills_per_round",
                "out.obj_per_round",
                "gf.gunfights_won_pct",
                "gf.survived_pct",
                "gf.first_shot_pct",
                "dd.sprint_deaths",
                "gf.traded_pct",
                "dd.reload_deaths",
                "dd.side_behind_deaths",
                "dd.flanked_pct",
                "util.died_holding_pct",
                "util.died_holding_lethal_pct",
                "util.died_holding_tactical_pct",
                "util.uses_per_life",
                "out.kill_streak",
            },
            ["assists"] = new[]
            {
                "gf.gunfights_won_pct",
                "gf.survived_pct",
                "gf.first_shot_pct",
            },
        };

    /// <summary>
    /// The names the client marked, read from the <c>degradedMetrics</c> property of its raw JSON.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> FromRawJson(string? rawJson, Action<string>? onDrop = null) =>
        Read(rawJson, "degradedMetrics", onDrop);

    /// <summary>The map stored in the <c>degraded_metrics</c> column.</summary>
    public static System.Collections.Generic.Dictionary<string, string> FromColumn(string? column) =>
        Read(column, null, null);

    /// <summary>
    /// The value written to the <c>degraded_metrics</c> column: the map serialised as a plain object,
    /// with entries dropped from the end until it fits, or <c>null</c> when there are none.
    /// </summary>
    public static string? ToColumn(System.Collections.Generic.IReadOnlyDictionary<string, string>? map, Action<string>? onDrop = null)
    {
        // Null stores no marker at all, rather than an empty object.
        if (map is null || map.Count == 0)
        {
            return null;
        }

        var entries = map.ToList();
        // Drops from the end of the dictionary's enumeration order, which is not guaranteed to be
        // insertion order. Each pass reserialises the whole map, which is cheap because Read keeps
        // at most 8 entries of bounded size.
        while (entries.Count > 0)
        {
            var json = JsonSerializer.Serialize(
                entries.ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal));
            if (json.Length <= MaxColumnLength)
            {
                return json;
            }

            // Reported before removal so the message names the entry being dropped.
            onDrop?.Invoke($"{entries[^1].Key}: the stored marker would exceed {MaxColumnLength} characters");
            entries.RemoveAt(entries.Count - 1);
        }

        // Reached only when even a single entry is over the limit; every entry is then dropped and
        // no marker is stored.
        return null;
    }

    /// <summary>True for either spelling of the kill count, the death count and the assist count.</summary>
    public static bool IsKnownCount(string name) => KillsNames.Contains(name) || name == Deaths || name == Assists;

    /// <summary>True when either spelling of the kill count is marked.</summary>
    public static bool HidesKills(System.Collections.Generic.IReadOnlyDictionary<string, string>? map) =>
        map is not null && map.Keys.Any(KillsNames.Contains);

    /// <summary>
    /// Matches "deaths" ordinally; a differently cased key is ignored.
    /// </summary>
    public static bool HidesDeaths(System.Collections.Generic.IReadOnlyDictionary<string, string>? map) =>
        map is not null && map.ContainsKey(Deaths);

    public static bool HidesAssists(System.Collections.Generic.IReadOnlyDictionary<string, string>? map) =>
        map is not null && map.ContainsKey(Assists);

    /// <summary>
    /// Every metric id at least one marked name reaches: the figures a marked count feeds, or the name itself.
    /// </summary>
    public static System.Collections.Generic.IReadOnlySet<string> TaintedMetricIds(
        System.Collections.Generic.IReadOnlyDictionary<string, string>? map)
    {
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        if (map is null)
        {
            return ids;
        }

        // Each name adds either its dependent metric ids or itself, never both. For example,
        // {"kills":"x"} gives the 11 kill-fed ids but not "kills" itself.
        foreach (var name in map.Keys)
        {
            // Either spelling reaches the same set, since they are assigned to the same counts.
            var count = KillsNames.Contains(name) ? "kills" : name;
            // Only the kill, death and assist counts fan out; any other name taints only itself.
            if (DerivedFrom.TryGetValue(count, out var derived))
            {
                ids.UnionWith(derived);
            }
            else
            {
                ids.Add(name);
            }
        }

        return ids;
    }

    /// <summary>The marked names, each with an empty reason.</summary>
    public static System.Collections.Generic.Dictionary<string, string> NamesOnly(
        System.Collections.Generic.IReadOnlyDictionary<string, string>? map)
        => map is null
            ? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
            : map.Keys.ToDictionary(k => k, _ => string.Empty, StringComparer.Ordinal);

    /// <summary>
    /// Blanks the figures the marked counts no longer stand for and records the map on the summary.
    ///
    /// A count cannot be repaired, and the ratio built from it would be wrong, so both are hidden.
    /// The hidden fields are transmitted as <c>null</c>.
    /// </summary>
    public static void Apply(MatchSummaryDto dto, System.Collections.Generic.IReadOnlyDictionary<string, string>? map)
    {
        // An empty map clears any earlier marker, so a rerun with nothing degraded also restores
        // the summary's marker field.
        if (map is null || map.Count == 0)
        {
            dto.DegradedMetrics = null;
            return;
        }

        // The K/D ratio is nulled by either count, since it uses both.
        if (HidesKills(map))
        {
            dto.Kills = null;
            dto.KdRatio = null;
        }

        if (HidesDeaths(map))
        {
            dto.Deaths = null;
            // dividing by a count held as zero rewards a read failure
            dto.KdRatio = null;
        }

        if (HidesAssists(map))
        {
            dto.Assists = null;
        }

        // Stores a copy so the summary does not share the caller's dictionary.
        dto.DegradedMetrics = new(map, StringComparer.Ordinal);
    }

    /// <summary>
    /// True when dropping a tainted metric makes its availability worse; false only for the headshot kill rate.
    /// </summary>
    public static bool TaintDropFlipsAvailability(string metricId)
        => !string.Equals(metricId, "gf.headshot_kill_rate", StringComparison.Ordinal);

    private static System.Collections.Generic.Dictionary<string, string> Read(string? json, string? property, Action<string>? onDrop)
    {
        var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json))
        {
            return map;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // With a property name, the map must sit under that key of a root object; otherwise
            // the root itself must be the map.
            if (property is not null &&
                (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(property, out root)))
            {
                return map;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return map;
            }

            foreach (var entry in root.EnumerateObject())
            {
                // Counts only accepted entries, so refused ones do not use up the 8 slots; the
                // first eight valid names in document order win.
                if (map.Count >= MaxEntries)
                {
                    onDrop?.Invoke($"entries past the first {MaxEntries} dropped");
                    break;
                }

                if (string.IsNullOrWhiteSpace(entry.Name) ||
                    entry.Name.Length > MaxKeyLength ||
                    !TokenPattern.IsMatch(entry.Name))
                {
                    onDrop?.Invoke("an entry whose name is empty, too long or outside [A-Za-z0-9_.:-]");
                    continue;
                }

                if (entry.Value.ValueKind != JsonValueKind.String)
                {
                    onDrop?.Invoke($"{entry.Name}: the reason is not a string");
                    continue;
                }

                // The token check runs before truncation, so a reason over 128 characters is cut
                // only if all of it is a valid token.
                var value = entry.Value.GetString() ?? string.Empty;
                if (!TokenPattern.IsMatch(value))
                {
                    onDrop?.Invoke($"{entry.Name}: the reason is outside [A-Za-z0-9_.:-]");
                    continue;
                }

                // A duplicate JSON key overwrites the earlier value and does not count twice.
                map[entry.Name] = value.Length <= MaxValueLength ? value : value[..MaxValueLength];
            }
        }
        catch (JsonException)
        {
        }

        // Malformed JSON keeps whatever entries were read before the error, with no onDrop report.
        return map;
    }
}
