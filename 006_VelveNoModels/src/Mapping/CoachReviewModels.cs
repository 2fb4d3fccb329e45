using System.ComponentModel.DataAnnotations;

namespace VelveNo.Models.Mapping;

// Coach-review candidate and review-block models.

/// <summary>One death on a map, by time and position.</summary>
public sealed record CoachReviewCandidateMapDeath(int TMs, int X, int Y);

/// <summary>
/// One kind-tagged time window; N is the optional window number.
/// </summary>
public sealed record CoachReviewCandidateWindow(string Kind, int? N, int StartMs, int EndMs, string Label);

/// <summary>
/// A keyed marker with an optional point in time.
/// </summary>
public sealed record CoachReviewCandidateMoment(string K, int? TMs);

/// <summary>
/// One overlay frame embedded inline: frame size, enemy boxes, chips and crosshair.
/// </summary>
public sealed class CoachReviewCandidateOverlay
{
    public int FrameWidth { get; set; }
    public int FrameHeight { get; set; }
    public List<CoachReviewCandidateBox> Enemy { get; } = new();
    public List<CoachReviewCandidateChip> Chips { get; } = new();
    public CoachReviewCandidateCrosshair? Crosshair { get; set; }
}

public sealed record CoachReviewCandidateBox(int TMs, int X1, int Y1, int X2, int Y2, double? Conf = null);

public sealed record CoachReviewCandidateCrosshair(int X, int Y, double RingPct);

public sealed record CoachReviewCandidateChip(int TMs, string K);

/// <summary>
/// A review-block pattern: its type, how often it occurred and in which fights.
/// </summary>
public sealed class CoachReviewBlockPattern
{
    public string Type { get; set; } = string.Empty;
    public int Count { get; set; }
    public List<int> Fights { get; } = new();
}

public sealed class CoachReviewBlockMatchLine
{
    public string Type { get; set; } = string.Empty;
    public double Value { get; set; }
    public string? Basis { get; set; }
    public double? Pct { get; set; }
    public string? Unit { get; set; }
}

/// <summary>Reads the optional <c>livePlay</c> windows from a review's extra data.</summary>
public static class ReviewLivePlay
{
    public const string Key = "livePlay";

    public static IReadOnlyList<(int Start, int End)> Windows(MatchReviewDocument? review, int? durationMs)
    {
        // A missing review, missing key or wrongly shaped JSON yields an empty list, never an
        // exception.
        if (review?.Extra == null
            || !review.Extra.TryGetValue(Key, out var el)
            || el.ValueKind != System.Text.Json.JsonValueKind.Object
            || !el.TryGetProperty("windows", out var arr)
            || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            return Array.Empty<(int, int)>();

        var raw = new List<(int Start, int End)>();
        foreach (var w in arr.EnumerateArray())
        {
            // Entries that are not objects, or that lack integer startMs and endMs, are skipped
            // rather than failing the whole list.
            if (w.ValueKind != System.Text.Json.JsonValueKind.Object
                || !TryInt(w, "startMs", out var a)
                || !TryInt(w, "endMs", out var b))
                continue;
            // Negative starts are pulled to zero, so every span begins at or after the match
            // start.
            a = Math.Max(0, a);
            // A null, zero or negative duration leaves End unclamped; a window beginning after the
            // match end ends up with End at or below Start and is dropped.
            if (durationMs is > 0)
                b = Math.Min(b, durationMs.Value);
            // Spans left empty or inverted after clamping are dropped, so every kept span has End
            // greater than Start.
            if (b > a) raw.Add((a, b));
        }
        raw.Sort((x, y) => x.Start.CompareTo(y.Start));
        // coalesce overlaps/abutments
        var merged = new List<(int Start, int End)>();
        foreach (var s in raw)
        {
            // Touching spans merge too, since Start equal to the last End counts as overlap:
            // (0,500) and (500,900) become (0,900). This relies on the sort by Start above.
            if (merged.Count > 0 && s.Start <= merged[^1].End)
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, s.End));
            else
                merged.Add(s);
        }
        return merged;
    }

    private static bool TryInt(System.Text.Json.JsonElement obj, string name, out int value)
    {
        value = 0;
        return obj.TryGetProperty(name, out var el)
               && el.ValueKind == System.Text.Json.JsonValueKind.Number
               && el.TryGetInt32(out value);
    }
}
