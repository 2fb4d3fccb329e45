using System.Text.Json;
using VelveNo.Models;

namespace VelveNo.Models.Mapping;

/// <summary>
/// Reads the <c>coachReview</c> block, stored as a single key inside the review's extension
/// bag and read here as an untyped <see cref="JsonElement"/>.
///
/// The block is read tolerantly and copied out defensively. A candidate whose tag is not one
/// the app can show is dropped, and so is any candidate missing a required field. A review
/// without the block yields null rather than an error.
/// </summary>
public static class ReviewCoachReview
{
    public const string Key = "coachReview";

    /// <summary>
    /// The block as it stands on this review's bag, or null where the bag holds no such key
    /// or a value that is not a JSON object.
    /// </summary>
    public static CoachReviewBlock Read(MatchReviewDocument review)
    {
        // A value that is not a JSON object counts as no block, just as a missing bag or key does.
        if (review?.Extra == null || !review.Extra.TryGetValue(Key, out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return Read(element);
    }

    public static CoachReviewBlock Read(JsonElement block)
    {
        // Missing version and fight count read as 0, and a missing status reads as "absent", so
        // IsPresent is false.
        var parsed = new CoachReviewBlock
        {
            V = Int(block, "v") ?? 0,
            Status = Str(block, "status") ?? "absent",
            Reason = Str(block, "reason"),
            FightCount = Int(block, "fightCount") ?? 0
        };

        // A basis that is not an object leaves Input and InputAligned null.
        if (block.TryGetProperty("basis", out var basis) && basis.ValueKind == JsonValueKind.Object)
        {
            parsed.Input = Str(basis, "input");
            // This stays null unless the value is a JSON boolean. Strings such as "true" are not
            // coerced.
            parsed.InputAligned = Bool(basis, "inputAligned");
        }

        if (block.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in candidates.EnumerateArray())
            {
                var candidate = ReadCandidate(c);
                // Duplicate ids keep the first accepted candidate. A candidate that is rejected
                // never reaches the set, so its id stays free for a later, valid candidate with
                // the same id.
                if (candidate != null && seen.Add(candidate.Id))
                {
                    parsed.Candidates.Add(candidate);
                }
            }
        }

        if (block.TryGetProperty("patterns", out var patterns) && patterns.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in patterns.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var type = Str(p, "type");
                if (type == null || type.Length == 0)
                {
                    continue;
                }

                var pattern = new CoachReviewBlockPattern { Type = type, Count = Int(p, "count") ?? 0 };
                if (p.TryGetProperty("fights", out var fights) && fights.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in fights.EnumerateArray())
                    {
                        // Fight indices must fit an int exactly, so 1.5 is skipped here, where Int
                        // would round it. Negative indices are skipped.
                        if (f.ValueKind == JsonValueKind.Number && f.TryGetInt32(out var index) && index >= 0)
                        {
                            pattern.Fights.Add(index);
                        }
                    }
                }

                // A missing, zero or negative count falls back to the number of valid fight
                // indices kept. For example, fights [3, -1, 7] with no count give Count 2.
                if (pattern.Count <= 0)
                {
                    pattern.Count = pattern.Fights.Count;
                }

                parsed.Patterns.Add(pattern);
            }
        }

        if (block.TryGetProperty("matchLines", out var matchLines) && matchLines.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in matchLines.EnumerateArray())
            {
                if (l.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var type = Str(l, "type");
                if (type == null || type.Length == 0)
                {
                    continue;
                }

                // A match line without a finite numeric value is skipped as a whole. Pct, basis
                // and unit stay optional and may be null.
                var value = Num(l, "value");
                if (value is not double number)
                {
                    continue;
                }

                parsed.MatchLines.Add(new CoachReviewBlockMatchLine
                {
                    Type = type,
                    Value = number,
                    Basis = Str(l, "basis"),
                    Unit = Str(l, "unit"),
                    Pct = Num(l, "pct")
                });
            }
        }

        return parsed;
    }

    private static CoachReviewCandidate ReadCandidate(JsonElement c)
    {
        if (c.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var id = Str(c, "id");
        if (id == null || id.Length == 0)
        {
            return null;
        }

        var type = Str(c, "type");
        if (type == null || type.Length == 0)
        {
            return null;
        }

        // Only the two tags the app can show are accepted; any other tag drops the candidate.
        var tag = Str(c, "tag")?.Trim().ToLowerInvariant();
        // Trimming and lower-casing mean " NICE " is accepted and stored as "nice".
        if (tag != "nice" && tag != "fix")
        {
            return null;
        }

        if (!c.TryGetProperty("tape", out var tape) || tape.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var startMs = Int(tape, "startMs");
        var endMs = Int(tape, "endMs");
        // The span must have positive length in the raw values, before StartMs is floored at zero.
        // An end below zero would fall before the floored start, so the candidate is dropped.
        if (startMs == null || endMs == null || endMs.Value <= startMs.Value || endMs.Value < 0)
        {
            return null;
        }

        // The window is read before the fight check because a fightless candidate is accepted only
        // when it has a readable window.
        var window = c.TryGetProperty("window", out var windowElement) && windowElement.ValueKind == JsonValueKind.Object
            ? ReadWindow(windowElement)
            : null;

        // A fight index must be non-negative. A candidate without a fight (the key absent or
        // null) is kept only when it names a readable window; a fight value that is present but
        // not a number refuses the candidate.
        var fightPresent = c.TryGetProperty("fight", out var fightElement) && fightElement.ValueKind != JsonValueKind.Null;
        int? fight = fightPresent ? Int(c, "fight") : null;
        // This one condition covers three cases. With no fight, the candidate is kept only when
        // the fight key was absent or null and a readable window exists. With a fight, it is kept
        // only when the index is non-negative. For example, "fight": "2" counts as present, reads
        // as null and drops the candidate even if a window is given.
        if (fight == null ? (fightPresent || window == null) : fight.Value < 0)
        {
            return null;
        }

        // keyMs defaults to the start of the tape when it is missing or unreadable, and it is then
        // clamped into the span.
        var keyMs = Int(tape, "keyMs") ?? startMs.Value;

        var candidate = new CoachReviewCandidate
        {
            Id = id,
            Fight = fight,
            Type = type,
            Tag = tag,
            MetricId = Str(c, "metricId"),
            Skill = Str(c, "skill"),
            Why = Str(c, "why"),
            StartMs = Math.Max(0, startMs.Value),
            EndMs = endMs.Value,
            KeyMs = Math.Clamp(keyMs, Math.Max(0, startMs.Value), endMs.Value),
            SyncMs = Int(tape, "syncMs"),
            Window = window
        };

        if (c.TryGetProperty("score", out var score) && score.ValueKind == JsonValueKind.Object)
        {
            candidate.Cost = Num(score, "cost");
            candidate.Value = Num(score, "value");
            candidate.Clarity = Num(score, "clarity");
        }

        if (c.TryGetProperty("evidence", out var evidence) && evidence.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in evidence.EnumerateObject())
            {
                switch (property.Value.ValueKind)
                {
                    case JsonValueKind.Number:
                        // Non-finite numbers are dropped rather than stored.
                        if (property.Value.TryGetDouble(out var number) && double.IsFinite(number))
                        {
                            candidate.Evidence[property.Name] = number;
                        }
                        break;
                    case JsonValueKind.String:
                        // A later property with the same name overwrites an earlier one. A name
                        // can sit in both dictionaries if it appears once as a number and once as
                        // text. Null, object and array values are ignored.
                        candidate.EvidenceText[property.Name] = property.Value.GetString();
                        break;
                    case JsonValueKind.True:
                        candidate.EvidenceText[property.Name] = "true";
                        break;
                    case JsonValueKind.False:
                        candidate.EvidenceText[property.Name] = "false";
                        break;
                }
            }
        }

        if (c.TryGetProperty("moments", out var moments) && moments.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in moments.EnumerateArray())
            {
                if (m.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var kind = Str(m, "k");
                if (kind != null && kind.Length > 0)
                {
                    // A moment without a kind is skipped. A missing or non-numeric time is kept as
                    // null.
                    candidate.Moments.Add(new CoachReviewCandidateMoment(kind, Int(m, "t")));
                }
            }
        }

        if (c.TryGetProperty("overlay", out var overlay) && overlay.ValueKind == JsonValueKind.Object)
        {
            candidate.Overlay = ReadOverlay(overlay);
        }

        if (c.TryGetProperty("map", out var map) && map.ValueKind == JsonValueKind.Object)
        {
            candidate.Map = ReadMap(map);
        }

        if (c.TryGetProperty("pairs", out var pairs) && pairs.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in pairs.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var pair = p.GetString();
                // Self-references are dropped. Repeated pair ids are kept as given.
                if (pair != null && pair.Length > 0 && pair != id)
                {
                    candidate.Pairs.Add(pair);
                }
            }
        }

        return candidate;
    }

    /// <summary>
    /// Reads a candidate's <c>map</c> block tolerantly. Each death is a [time, x, y] triple of
    /// integral numbers, the time non-negative and both coordinates on the 0 through 10000
    /// scale; anything else is skipped. Without a single valid death the map reads as null.
    /// The hill's point and the arena centre read as no point when malformed, and the radius
    /// is kept only when it lies strictly between 0 and 100.
    /// </summary>
    private static CoachReviewCandidateMap ReadMap(JsonElement map)
    {
        var deaths = new List<CoachReviewCandidateMapDeath>();
        if (map.TryGetProperty("deaths", out var deathList) && deathList.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in deathList.EnumerateArray())
            {
                // Only exact [time, x, y] triples are considered. A longer or shorter array is
                // skipped as a whole.
                if (d.ValueKind == JsonValueKind.Array && d.GetArrayLength() == 3)
                {
                    var tMs = WholeAt(d, 0);
                    if (tMs >= 0)
                    {
                        var x = WholeAt(d, 1);
                        if (InScale(x))
                        {
                            var y = WholeAt(d, 2);
                            if (InScale(y))
                            {
                                deaths.Add(new CoachReviewCandidateMapDeath(tMs, x, y));
                            }
                        }
                    }
                }
            }
        }
        // The map depends on deaths. Hill, centre, side and radius are discarded when no death is
        // valid.
        if (deaths.Count == 0)
        {
            return null;
        }

        string hillId = null;
        (int X, int Y)? hillPoint = null;
        if (map.TryGetProperty("hill", out var hill) && hill.ValueKind == JsonValueKind.Object)
        {
            hillId = Str(hill, "id");
            // When "point" is absent, a default JsonElement has an Undefined kind, so Point
            // returns null instead of throwing.
            hillPoint = Point(hill.TryGetProperty("point", out var point) ? point : default(JsonElement));
        }

        var radius = Num(map, "radiusM");
        var side = Str(map, "side");
        return new CoachReviewCandidateMap(
            hillId,
            hillPoint,
            deaths.OrderBy(d => d.TMs).ToList(),
            Point(map.TryGetProperty("centre", out var at) ? at : default(JsonElement)),
            side,
            radius is double r && r > 0 && r < 100 ? radius : null);
    }

    /// <summary>
    /// A declared [x, y] point, both integral and inside 0 through 10000; anything else reads
    /// as no point rather than a coerced one.
    /// </summary>
    private static (int X, int Y)? Point(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2)
        {
            return null;
        }

        var x = WholeAt(p, 0);
        if (!InScale(x))
        {
            return null;
        }

        var y = WholeAt(p, 1);
        return InScale(y) ? (x, y) : null;
    }

    /// <summary>
    /// An integral JSON number at an index that fits an int; -1 for anything else (a string,
    /// a float, out of range), which every caller refuses.
    /// </summary>
    private static int WholeAt(JsonElement array, int i)
    {
        // The -1 result is refused by every caller: the death time requires a value of 0 or more,
        // and InScale rejects anything below 0.
        return array[i].ValueKind == JsonValueKind.Number && array[i].TryGetInt32(out var whole) ? whole : -1;
    }

    /// <summary>
    /// 0 through 10000, the skill's coordinate scale.
    /// </summary>
    private static bool InScale(int v)
    {
        return v >= 0 && v <= 10000;
    }

    private static CoachReviewCandidateWindow ReadWindow(JsonElement w)
    {
        var kind = Str(w, "kind");
        // Kind names are compared case-sensitively, so "Round" is refused.
        if (kind == null || kind.Length == 0 || kind != "round" && kind != "hill" && kind != "spot" && kind != "match")
        {
            return null;
        }

        var start = Int(w, "startMs");
        var end = Int(w, "endMs");
        if (start == null || end == null || end.Value <= start.Value)
        {
            return null;
        }

        // The start is floored at zero as for the tape. The round number n and the label are
        // optional.
        return new CoachReviewCandidateWindow(kind, Int(w, "n"), Math.Max(0, start.Value), end.Value, Str(w, "label"));
    }

    /// <summary>
    /// Reads a candidate's overlay block tolerantly: the frame size only when both sides are
    /// positive integers, and an enemy box only when it is well formed (a malformed box is
    /// skipped).
    /// </summary>
    private static CoachReviewCandidateOverlay ReadOverlay(JsonElement overlay)
    {
        var read = new CoachReviewCandidateOverlay();

        // Width and height must both be integral and positive, or both stay unset. One good side
        // alone is not stored.
        if (overlay.TryGetProperty("frame", out var frame) && frame.ValueKind == JsonValueKind.Array && frame.GetArrayLength() == 2
            && frame[0].ValueKind == JsonValueKind.Number
            && frame[1].ValueKind == JsonValueKind.Number
            && frame[0].TryGetInt32(out var frameWidth)
            && frame[1].TryGetInt32(out var frameHeight)
            && frameWidth > 0 && frameHeight > 0)
        {
            read.FrameWidth = frameWidth;
            read.FrameHeight = frameHeight;
        }

        if (overlay.TryGetProperty("enemy", out var enemy) && enemy.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in enemy.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A box without a readable time is skipped before its coordinates are examined.
                var t = Int(e, "t");
                if (t == null)
                {
                    continue;
                }

                // Each of the four coordinates must be a finite JSON number below 100000 in
                // magnitude and is rounded to the nearest integer; a box without positive width
                // and height is skipped.
                if (!e.TryGetProperty("box", out var box) || box.ValueKind != JsonValueKind.Array || box.GetArrayLength() != 4)
                {
                    continue;
                }

                Span<int> coordinates = stackalloc int[4];
                var whole = true;
                for (var i = 0; i < 4 && whole; i++)
                {
                    // Each coordinate must pass every check. The loop stops at the first failure
                    // and the box is skipped.
                    whole = box[i].ValueKind == JsonValueKind.Number && box[i].TryGetDouble(out var value) && double.IsFinite(value) && Math.Abs(value) < 1e5;
                    if (whole)
                    {
                        // Math.Round here uses its default to-even midpoint rule, unlike Int,
                        // which rounds ties away from zero. So a box coordinate of 2.5 becomes 2,
                        // while an Int field of 2.5 becomes 3.
                        coordinates[i] = (int)Math.Round(box[i].GetDouble());
                    }
                }

                // The order is x1, y1, x2, y2. The second corner must be strictly greater on both
                // axes, so a zero-width or zero-height box is dropped.
                if (!whole || coordinates[2] <= coordinates[0] || coordinates[3] <= coordinates[1])
                {
                    continue;
                }

                var conf = Num(e, "conf");
                read.Enemy.Add(new CoachReviewCandidateBox(t.Value, coordinates[0], coordinates[1], coordinates[2], coordinates[3],
                    conf is >= 0 and <= 1 ? conf : null));
            }
        }

        if (overlay.TryGetProperty("crosshair", out var cross) && cross.ValueKind == JsonValueKind.Object)
        {
            var x = Num(cross, "x");
            var y = Num(cross, "y");
            if (x is double cx && y is double cy)
            {
                // The crosshair needs both x and y. A missing ringPct reads as 0.
                read.Crosshair = new CoachReviewCandidateCrosshair((int)Math.Round(cx), (int)Math.Round(cy), Num(cross, "ringPct") ?? 0);
            }
        }

        if (overlay.TryGetProperty("chips", out var chips) && chips.ValueKind == JsonValueKind.Array)
        {
            foreach (var ch in chips.EnumerateArray())
            {
                if (ch.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var t = Int(ch, "t");
                var k = Str(ch, "k");
                // A chip needs both a time and a non-empty kind.
                if (t != null && k != null && k.Length > 0)
                {
                    read.Chips.Add(new CoachReviewCandidateChip(t.Value, k));
                }
            }
        }

        return read;
    }

    private static string Str(JsonElement obj, string name)
    {
        // Only JSON strings are read. A number or boolean under the name reads as null rather than
        // its text.
        return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static double? Num(JsonElement obj, string name)
    {
        // NaN and infinities never pass this check, so callers only ever see finite doubles or
        // null.
        return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d)
            ? d
            : null;
    }

    private static int? Int(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // Values that already fit an int are returned as they are, without rounding.
        if (v.TryGetInt32(out var i))
        {
            return i;
        }

        // A non-integral number is rounded (ties away from zero) only when it is finite and
        // inside int range; anything else is refused.
        if (!v.TryGetDouble(out var dValue) || !double.IsFinite(dValue) || dValue < int.MinValue || dValue > int.MaxValue)
        {
            return null;
        }

        // Ties go away from zero: 2.5 gives 3 and -2.5 gives -3.
        return (int)Math.Round(dValue, MidpointRounding.AwayFromZero);
    }

    private static bool? Bool(JsonElement obj, string name)
    {
        // Only the JSON literals true and false count. Anything else reads as null.
        return obj.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    }
}

/// <summary>
/// The <c>coachReview</c> block as read from a review: its status, basis, the accepted
/// candidates, the recurring patterns and the match lines.
/// </summary>
public sealed class CoachReviewBlock
{
    public int V { get; set; }
    /// <summary>
    /// This default matches the fallback in Read, so a block that was never read also reports not
    /// present.
    /// </summary>
    public string Status { get; set; } = "absent";
    public string Reason { get; set; }
    public int FightCount { get; set; }
    public string Input { get; set; }
    public bool? InputAligned { get; set; }

    /// <summary>True only when Status is "present", compared case-insensitively.</summary>
    public bool IsPresent => string.Equals(Status, "present", StringComparison.OrdinalIgnoreCase);

    public List<CoachReviewCandidate> Candidates { get; } = new();
    public List<CoachReviewBlockPattern> Patterns { get; } = new();
    public List<CoachReviewBlockMatchLine> MatchLines { get; } = new();
}

/// <summary>
/// One accepted candidate from the block: where the tape moment is, what the skill named it,
/// and the score and evidence it came with.
/// </summary>
public sealed class CoachReviewCandidate
{
    public string Id { get; set; } = string.Empty;

    /// <summary>A non-negative fight index, or null for a candidate that names only a window.</summary>
    public int? Fight { get; set; }
    /// <summary>nice | fix; the only tags accepted (see ReadCandidate), kept lower-cased.</summary>
    public string Tag { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string MetricId { get; set; }
    public string Skill { get; set; }
    public string Why { get; set; }
    public CoachReviewCandidateOverlay Overlay { get; set; }
    public double? Cost { get; set; }
    public double? Value { get; set; }
    public double? Clarity { get; set; }

    /// <summary>Numeric evidence, finite values only.</summary>
    public Dictionary<string, double> Evidence { get; } = new(StringComparer.Ordinal);
    /// <summary>Text and boolean evidence.</summary>
    public Dictionary<string, string> EvidenceText { get; } = new(StringComparer.Ordinal);
    public List<CoachReviewCandidateMoment> Moments { get; } = new();
    public List<string> Pairs { get; } = new();

    public CoachReviewCandidateMap Map { get; set; }

    /// <summary>The window the candidate was weighed inside, or null where none was readable.</summary>
    public CoachReviewCandidateWindow Window { get; set; }

    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public int KeyMs { get; set; }
    public int? SyncMs { get; set; }
}
