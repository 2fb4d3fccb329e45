using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VelveNo.Models.Mapping;

public static class Wagers
{
    // Legal per-side team sizes; owned here so callers never hardcode the wager sets.
    public static readonly IReadOnlySet<int> Sizes = new HashSet<int> { 3, 2 };

    /// <summary>
    /// Only this group is recognised by PlayersOfGroup, so "snd_3v3" and "snd_2v2" are the only
    /// names that map back to a size.
    /// </summary>
    public const string SearchGroup = "snd";
    public const string GradeKey = "grade";
    public const string BaselineGroupKey = "baselineGroup";

    // No wager group name is close to this long. Caps the value before it is used.
    public const int MaxGroupLength = 32;

    // Full per-player mode name: "{LabelBase} {S}v{S}".
    public static string ModeName(string? gameMode, int? wagerPlayers)
        => wagerPlayers is { } p && Sizes.Contains(p) && !string.IsNullOrWhiteSpace(gameMode)
            ? $"{gameMode!.Trim()} {p}v{p}"
            : gameMode!;

    // The scout wager group name: "{ModeGroup}_{S}v{S}".
    public static string GroupOf(string modeGroup, int playersPerSide)
        => $"{modeGroup}_{playersPerSide}v{playersPerSide}";

    // Inverse dispatch: the wager size a group name carries, or null.
    public static int? PlayersOfGroup(string? group)
    {
        // A null group carries no size; returning early keeps the loop from building names for
        // nothing.
        if (group is null)
            return null;
        // Set order does not matter: at most one size can produce an exact ordinal match.
        foreach (var size in Sizes)
            if (string.Equals(group, GroupOf(SearchGroup, size), StringComparison.Ordinal))
                return size;
        return null;
    }

    // The merged grade's wager axis. Returns the wager size of the baseline the merger chose, or null
    // to leave the scout group as it is (older grade, script upgraded between grading and merging).
    //
    // An explicit `"baselineGroup": null` here is a valid answer - the model looked at both teams
    // and found nothing to align them on, ordinarily because the teams fielded different sizes - and
    // reads the same as an absent element.
    public static int? FromRawJson(string? rawJson, int? ownPlayers, int? enemyPlayers, Action<string>? onDrop = null) {
        // Null, empty or whitespace input means no grade to read, so the scout group stays as it
        // is.
        if (string.IsNullOrWhiteSpace(rawJson))
            return null;

        string? baseline;
        try {
            using var doc = JsonDocument.Parse(rawJson);
            // Any missing level, a non-object root or grade, or an explicit null reads the same:
            // leave the group alone, with no drop reported.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty(GradeKey, out var grade)
                || grade.ValueKind != JsonValueKind.Object
                || !grade.TryGetProperty(BaselineGroupKey, out var element)
                || element.ValueKind == JsonValueKind.Null)
                return null;
            // An element that is present and not a string is the grader emitting a shape this map
            // has no mapping for - the same defect class as a group this map does not recognise.
            // Say so in the channel the caller already drains, and say what arrived that is not a
            // string, so triage does not start at the backend log.
            if (element.ValueKind != JsonValueKind.String) {
                // ValueKind names what arrived, for example Number or Array.
                onDrop?.Invoke($"grade.baselineGroup is not a string ({element.ValueKind})");
                return null;
            }
            baseline = element.GetString();
        } catch (JsonException) {
            // Malformed JSON is treated like an absent grade and reported through no channel.
            return null;
        }

        // The length cap is carried here rather than left to the callers.
        if (baseline is null || baseline.Length > MaxGroupLength) {
            // A string longer than MaxGroupLength is dropped before it reaches the group lookup or
            // the drop message.
            onDrop?.Invoke("grade.baselineGroup is empty or too long");
            return null;
        }

        // Exact ordinal match only; "SND_3v3" or "snd_4v4" give null.
        var size = PlayersOfGroup(baseline);
        if (size is null) {
            // A reason triage can act on without opening the prompts: split these by it rather than
            // introducing a group the label might not contain.
            onDrop?.Invoke($"grade.baselineGroup '{baseline}' is not a wager group");
            return null;
        }

        // Both counted sides must equal the size; a null count never matches, so 3 v none is
        // dropped.
        if (ownPlayers != size || enemyPlayers != size) {
            onDrop?.Invoke(
                $"grade.baselineGroup '{baseline}' disagrees with review.playersPerSide ({ownPlayers?.ToString() ?? "none"} v {enemyPlayers?.ToString() ?? "none"})");
            return null;
        }

        // Only reached when the group is a wager group and both team counts agree, for example
        // snd_2v2 with 2 v 2.
        return size;
    }
}
