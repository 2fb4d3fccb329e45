/*
 * Models the per-match positions artefact, a JSON object with root fields plus pack, quality,
 * own-track, event, round and dot sections, and reads, checks and writes it with System.Text.Json.
 * Reading starts with TryParse, or with TryParseKeepingSections, which strips any of the four
 * named sections that fail on their own and parses the rest again. Validate checks only the root
 * fields. DropInvalidSections then clears failing pack, quality, own or events sections and
 * filters the rounds, dots and bearing dots entry by entry. Unknown JSON properties are kept in
 * extension-data dictionaries at each level, so Serialize writes them back out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelveNo.Models.Mapping;

/// <summary>
/// The positions artefact of a match: the map pack the coordinate frame
/// belongs to, the crop-frame quality, the player's own track and the events.
/// </summary>
public sealed class MatchPositionsDocument
{
    /// <summary>
    /// Validate rejects any other value, and V defaults to this, so a document with no "v" property
    /// counts as version 1.
    /// </summary>
    public const int CurrentVersion = 1;
    public const int MaxSerializedLength = 256 * 1024;
    public const int MaxRawLength = 512 * 1024;
    /// <summary>
    /// Map-frame coordinates are integers from 0 to this value inclusive; InFrame enforces the
    /// range for dots, own samples and events.
    /// </summary>
    public const int CoordinateScale = 10000;
    public const int MaxMapIdLength = 64;
    /// <summary>
    /// Death fixes must fall in -1000..0 ms, or in -2000..0 ms when the event is marked
    /// approximate; kill fixes must fall in -500..500 ms. ValidateEvents applies these windows.
    /// </summary>
    public const int DeathFixWindowMs = 1000;
    public const int ApproximateDeathFixWindowMs = 2000;
    public const int KillFixWindowMs = 500;
    public const int MaxSpotNameLength = 64;
    public const int MaxRounds = 64;
    public const int MaxDots = 6000;
    public const int MaxDotsBearing = 6000;

    /// <summary>
    /// Reading matches property names in any case, writing uses camelCase, and null properties are
    /// left out, so a section set to null by DropInvalidSections disappears from the serialized
    /// output.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The pattern uses \z rather than $ because $ also matches before a trailing newline, which
    /// would let "abc\n" through.
    /// </summary>
    private static readonly Regex MapIdPattern = new(@"^[a-z0-9_]+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern allows a file name of 1 to 128 characters that starts with a letter or digit and
    /// has no slashes. ValidatePack also rejects "..", so "map.png" passes and "a..b" fails.
    /// </summary>
    private static readonly Regex ArtPattern = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new(@"^[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The serialized status word of a present section.
    /// </summary>
    public const string PresentStatus = "present";

    /// <summary>
    /// The serialized frame word for the blank-TAB frame.
    /// </summary>
    public const string TacMapBlankFrame = "tacmap-blank";

    /// <summary>
    /// The serialized name is "v" under the camelCase policy.
    /// </summary>
    public int V { get; set; } = CurrentVersion;

    public string? Status { get; set; }

    /// <summary>
    /// Catalog map id of the pack the coordinates are expressed in.
    /// </summary>
    public string? MapId { get; set; }

    public string? Frame { get; set; }

    public PositionsPack? Pack { get; set; }

    public PositionsQuality? Quality { get; set; }

    public PositionsOwnTrack? Own { get; set; }

    public List<PositionsEvent>? Events { get; set; }

    [JsonConverter(typeof(LenientListConverter<PositionsRound>))]
    public List<PositionsRound>? Rounds { get; set; }

    [JsonConverter(typeof(LenientDotListConverter))]
    public List<PositionsDot>? Dots { get; set; }

    [JsonConverter(typeof(LenientDotBearingListConverter))]
    public List<PositionsDotBearing>? DotsBearing { get; set; }

    /// <summary>
    /// Properties with no matching member land here and are written back by Serialize, so fields
    /// this class does not model survive a read-write round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public string Serialize() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>
    /// Drops null entries, entries without a tMs &gt;= 0, an unknown kind or a
    /// coordinate outside the map frame, and entries past the cap; the rest is
    /// sorted by time. Returns what was removed, or <c>null</c>.
    /// </summary>
    public string DropInvalidDots()
    {
        // A missing dots section stays missing and counts as nothing removed.
        if (Dots is null)
        {
            return null;
        }

        int before = Dots.Count;
        var kept = new List<PositionsDot>();
        foreach (var dot in Dots)
        {
            // The "is not >= 0" pattern rejects both a null tMs and a negative one in a single
            // test.
            if (dot is null || dot.TMs is not >= 0)
            {
                continue;
            }

            // Kind matching is ordinal, so "Enemy" is not the known kind "enemy".
            if (dot.Kind is null || !DotKinds.All.Contains(dot.Kind))
            {
                continue;
            }

            if (!InFrame(dot.X) || !InFrame(dot.Y))
            {
                continue;
            }

            // The cap counts valid entries in input order, before sorting, so the first 6000 valid
            // dots in the array are kept, not the earliest 6000 by time. Any later valid entry
            // still counts as dropped.
            if (kept.Count < MaxDots)
            {
                kept.Add(dot);
            }
        }

        // OrderBy is a stable sort, so dots with equal tMs keep their input order. Example: 10
        // entries with 2 nulls and 1 outside the frame leave 7 sorted dots and report "3 of 10
        // entries removed".
        Dots = kept.OrderBy(d => d.TMs).ToList();
        int dropped = before - Dots.Count;
        return dropped <= 0
            ? null
            : dropped + " of " + before + " entries removed (null, not [tMs, kind, x, y], an unknown kind, outside the map frame, or past " + MaxDots + ")";
    }

    /// <summary>
    /// Drops null entries, entries without a tMs &gt;= 0, an unknown kind or
    /// no known bearing, and entries past the cap; the rest is sorted by time.
    /// Mirrors <see cref="DropInvalidDots"/>.
    /// </summary>
    public string DropInvalidDotsBearing()
    {
        if (DotsBearing is null)
        {
            return null;
        }

        int before = DotsBearing.Count;
        var kept = new List<PositionsDotBearing>();
        foreach (var dot in DotsBearing)
        {
            // This follows the same filter as DropInvalidDots, with a required known bearing in
            // place of the frame check on x and y.
            if (dot is null || dot.TMs is not >= 0)
            {
                continue;
            }

            if (dot.Kind is null || !DotKinds.All.Contains(dot.Kind))
            {
                continue;
            }

            if (dot.KnownBearingDeg is null)
            {
                continue;
            }

            if (kept.Count < MaxDotsBearing)
            {
                kept.Add(dot);
            }
        }

        // A null report means nothing was removed. The list is still replaced with a new
        // time-sorted copy.
        DotsBearing = kept.OrderBy(d => d.TMs).ToList();
        int dropped = before - DotsBearing.Count;
        return dropped <= 0
            ? null
            : dropped + " of " + before + " entries removed (null, not [tMs, kind, bearingDeg], an unknown kind, a bearing outside 0..360, or past " + MaxDotsBearing + ")";
    }

    /// <summary>
    /// Drops null rounds, rounds without n &gt;= 1, startMs &gt;= 0 or an
    /// endMs after the start, a repeated n and rounds past the cap; the rest is
    /// sorted by start and number.
    /// </summary>
    public string DropInvalidRounds()
    {
        if (Rounds is null)
        {
            return null;
        }

        int before = Rounds.Count;
        var seenNumbers = new HashSet<int>();
        var kept = new List<PositionsRound>();
        foreach (var round in Rounds)
        {
            if (round is null)
            {
                continue;
            }

            // N, StartMs and EndMs are nullable, so a null value fails these pattern checks the
            // same way an out-of-range one does.
            if (round.N is not >= 1)
            {
                continue;
            }

            if (round.StartMs is not >= 0)
            {
                continue;
            }

            // The end must be strictly after the start, so a round with startMs 1000 and endMs
            // 1000 is dropped.
            if (round.EndMs is not int end || end <= round.StartMs)
            {
                continue;
            }

            // One interval per round number.
            if (kept.Count >= MaxRounds || !seenNumbers.Add((int)round.N))
            {
                continue;
            }

            kept.Add(round);
        }

        // Rounds that start at the same time are ordered by number. Example: rounds n=2 and n=1,
        // both starting at 0, come out as n=1 and then n=2.
        Rounds = kept.OrderBy(r => r.StartMs).ThenBy(r => r.N).ToList();
        int dropped = before - Rounds.Count;
        return dropped <= 0
            ? null
            : dropped + " of " + before + " entries removed (null, bad n / startMs / endMs, a repeated n, or past " + MaxRounds + ")";
    }

    /// <summary>
    /// Drops events whose kind is not a known event kind. Callers pass a
    /// collector to learn what was removed.
    /// </summary>
    public int DropUnknownEventKinds(ICollection<string> removedKinds)
    {
        // Returns how many events were removed, which is zero when there is no events section.
        if (Events is null)
        {
            return 0;
        }

        return Events.RemoveAll(
            e =>
            {
                // Null events are kept here and left for ValidateEvents to reject. A null kind is
                // treated as the empty string, which is never a known kind, so that event is
                // removed.
                if (e is null || EventKinds.All.Contains(e.Kind ?? string.Empty))
                {
                    return false;
                }

                // The collector is optional. A removed event with a null kind is recorded as an
                // empty string.
                removedKinds?.Add(e.Kind ?? string.Empty);
                return true;
            });
    }

    /// <summary>
    /// Validates every section once, dropping only the section(s) that fail
    /// and reporting why: one bad slice must not cost the others.
    /// </summary>
    public IReadOnlyList<string> DropInvalidSections()
    {
        // Each entry reads "section: reason". The list is empty when every section passed or was
        // absent.
        var dropped = new List<string>();

        // Each whole-section validator reports only its first problem, and a failure clears that
        // section alone. The root fields checked by Validate are not examined here.
        string problem = ValidatePack();
        if (problem is not null)
        {
            Pack = null;
            dropped.Add(Sections.Pack + ": " + problem);
        }

        problem = ValidateQuality();
        if (problem is not null)
        {
            Quality = null;
            dropped.Add(Sections.Quality + ": " + problem);
        }

        problem = ValidateOwn();
        if (problem is not null)
        {
            Own = null;
            dropped.Add(Sections.Own + ": " + problem);
        }

        problem = ValidateEvents();
        if (problem is not null)
        {
            Events = null;
            dropped.Add(Sections.Events + ": " + problem);
        }

        // Rounds and both dot lists are filtered in place rather than cleared, so their valid
        // entries survive even when some entries fail.
        problem = DropInvalidRounds();
        if (problem is not null)
        {
            dropped.Add("rounds: " + problem);
        }

        problem = DropInvalidDots();
        if (problem is not null)
        {
            dropped.Add("dots: " + problem);
        }

        problem = DropInvalidDotsBearing();
        if (problem is not null)
        {
            dropped.Add("dotsBearing: " + problem);
        }

        return dropped;
    }

    /// <summary>
    /// First problem with the document's root fields (version, status, map id
    /// and frame), or <c>null</c>.
    /// </summary>
    public string Validate()
    {
        // The checks run in order and stop at the first failure, so a document with both a wrong
        // version and a bad map id reports only the version.
        if (V != CurrentVersion)
        {
            return "unsupported positions version " + V;
        }

        if (!string.Equals(Status, PresentStatus, StringComparison.Ordinal))
        {
            return "positions status must be '" + PresentStatus + "', not '" + Status + "'";
        }

        // The length check runs before the regex, so an overlong id fails without being matched
        // against the pattern.
        if (string.IsNullOrEmpty(MapId) || MapId.Length > MaxMapIdLength || !MapIdPattern.IsMatch(MapId))
        {
            return "positions mapId must be a catalog map id (a-z, 0-9, _)";
        }

        // A missing frame is accepted. Any frame that is present must be exactly "tacmap-blank".
        if (Frame is not null && !string.Equals(Frame, TacMapBlankFrame, StringComparison.Ordinal))
        {
            return "unsupported positions frame '" + Frame + "'";
        }

        return null;
    }

    /// <summary>
    /// Returns null when the pack is absent or when its present art and sha256 values are well
    /// formed. Either field may be null.
    /// </summary>
    public string ValidatePack()
    {
        if (Pack is null)
        {
            return null;
        }

        if (Pack.Art is not null
            && (!ArtPattern.IsMatch(Pack.Art) || Pack.Art.Contains("..", StringComparison.Ordinal)))
        {
            return "art must be a plain file name";
        }

        if (Pack.Sha256 is not null && !Sha256Pattern.IsMatch(Pack.Sha256))
        {
            return "sha256 must be 64 hex digits";
        }

        return null;
    }

    /// <summary>
    /// The null-tolerant "is &lt; 0" patterns let absent counts pass and reject only negative ones.
    /// </summary>
    public string ValidateQuality()
    {
        if (Quality is null)
        {
            return null;
        }

        if (Quality.Samples is < 0 || Quality.Live is < 0 || Quality.Placed is < 0)
        {
            return "counts must be >= 0";
        }

        // The IsFinite test rejects NaN, which would otherwise pass both range comparisons because
        // any comparison with NaN is false.
        if (Quality.Coverage is double coverage
            && (!double.IsFinite(coverage) || coverage < 0d || coverage > 1d))
        {
            return "coverage must be 0..1";
        }

        if (Quality.MedianNcc is double medianNcc
            && (!double.IsFinite(medianNcc) || medianNcc < -1d || medianNcc > 1d))
        {
            return "medianNcc must be -1..1";
        }

        return null;
    }

    public string ValidateOwn()
    {
        if (Own is null)
        {
            return null;
        }

        // A JSON "samples": null gets here. When "samples" is missing entirely, the initializer in
        // PositionsOwnTrack leaves an empty list, which passes.
        if (Own.Samples is null)
        {
            return "samples must be an array";
        }

        // Starting at -1 lets the first sample have any tMs of 0 or more. The strict less-than
        // test below allows equal timestamps, so [0,...] followed by [0,...] is in order.
        int previousMs = -1;
        foreach (var sample in Own.Samples)
        {
            // A sample is the four values [tMs, x, y, headingDeg], each a nullable int.
            if (sample is null || sample.Length != 4)
            {
                return "a sample is not [tMs, x, y, headingDeg]";
            }

            if (sample[0] is not int tMs || tMs < 0)
            {
                return "a sample has no tMs >= 0";
            }

            if (tMs < previousMs)
            {
                return "samples are not in time order";
            }

            if (!InFrame(sample[1]) || !InFrame(sample[2]))
            {
                return "a sample is outside the map frame (0.." + CoordinateScale + ")";
            }

            // A null heading matches neither bound, so it is accepted. Only a present heading
            // outside 0..359 fails.
            if (sample[3] is < 0 or > 359)
            {
                return "a sample heading is not 0..359";
            }

            previousMs = tMs;
        }

        return null;
    }

    public string ValidateEvents()
    {
        if (Events is null)
        {
            return null;
        }

        foreach (var positionsEvent in Events)
        {
            if (positionsEvent is null)
            {
                return "an event is null";
            }

            // Kind is checked before tMs so that the later messages can name a known kind.
            if (!EventKinds.All.Contains(positionsEvent.Kind ?? string.Empty))
            {
                return "an event has an unknown kind";
            }

            if (positionsEvent.TMs is not >= 0)
            {
                return "a " + positionsEvent.Kind + " has no tMs >= 0";
            }

            if (!InFrame(positionsEvent.X) || !InFrame(positionsEvent.Y))
            {
                return "a " + positionsEvent.Kind + " is outside the map frame (0.." + CoordinateScale + ")";
            }

            if (positionsEvent.FixDtMs is not int fixDtMs)
            {
                return "a " + positionsEvent.Kind + " has no fixDtMs";
            }

            // For a death the window has an upper bound of 0 in both cases. Example: a death at
            // fixDtMs -1500 passes only when Approximate is true, and a kill at +400 passes while
            // a death at +400 fails.
            bool inWindow = positionsEvent.Kind == EventKinds.Death
                ? fixDtMs <= 0
                    && (fixDtMs >= -DeathFixWindowMs
                        || (positionsEvent.Approximate == true && fixDtMs >= -ApproximateDeathFixWindowMs))
                : fixDtMs >= -KillFixWindowMs && fixDtMs <= KillFixWindowMs;
            if (!inWindow)
            {
                return "a " + positionsEvent.Kind + " fix is outside the ADR-0014 D120 window";
            }
        }

        return null;
    }

    /// <summary>
    /// Null counts as out of frame. Both 0 and 10000 are inside.
    /// </summary>
    private static bool InFrame(int? value) => value is not null and >= 0 and <= CoordinateScale;

    /// <summary>
    /// Standalone artefact parse: blank input yields no document and succeeds;
    /// unparsable JSON declines.
    /// </summary>
    public static bool TryParse(string json, out MatchPositionsDocument document)
    {
        // Blank input is a success with a null document, so callers must check the document as
        // well as the return value.
        if (string.IsNullOrWhiteSpace(json))
        {
            document = null;
            return true;
        }

        try
        {
            document = JsonSerializer.Deserialize<MatchPositionsDocument>(json, SerializerOptions);
            // The JSON literal null deserializes to a null document, which is reported as a
            // failure.
            return document is not null;
        }
        catch (JsonException)
        {
            document = null;
            return false;
        }
        catch (ArgumentException)
        {
            document = null;
            return false;
        }
        catch (NotSupportedException)
        {
            document = null;
            return false;
        }
        catch (InvalidOperationException)
        {
            document = null;
            return false;
        }
        catch (FormatException)
        {
            document = null;
            return false;
        }
        catch (OverflowException)
        {
            document = null;
            return false;
        }
    }

    /// <summary>
    /// Parses the artefact and, when the whole document does not parse,
    /// retries without the tracked sections that cannot be parsed, listing
    /// each of them through <paramref name="droppedSections"/>.
    /// </summary>
    public static bool TryParseKeepingSections(string json, out MatchPositionsDocument document, ICollection<string> droppedSections)
    {
        // A full parse that succeeds is returned as it is, including the blank-input case with its
        // null document.
        if (TryParse(json, out document))
        {
            return true;
        }

        // Only the four named sections are tested one by one. A fault in a root field or any other
        // property leaves this list empty, or makes the retry below fail, so the whole parse
        // fails.
        var unparsable = UnparsableSections(json);
        if (unparsable.Count == 0)
        {
            document = null;
            return false;
        }

        // Every property whose name matches a failing section, in any case, is removed. Duplicate
        // properties such as "Pack" and "pack" therefore both go.
        string remainder = WithoutProperties(json, unparsable);
        if (remainder is null || !TryParse(remainder, out document) || document is null)
        {
            document = null;
            return false;
        }

        foreach (string section in unparsable)
        {
            // Sections are reported only after the retry has succeeded, so a failed call adds
            // nothing to the collector.
            droppedSections?.Add(section + ": could not be parsed");
        }

        return true;
    }

    private static List<string> UnparsableSections(string json)
    {
        var result = new List<string>();
        try
        {
            // If the text is not well-formed JSON this throws, and the catch clauses below return
            // an empty list, which makes TryParseKeepingSections fail.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            foreach (var property in doc.RootElement.EnumerateObject())
            {
                // The name match ignores case, in line with PropertyNameCaseInsensitive. The
                // canonical lowercase name is recorded, and a section that has already failed is
                // not tested again.
                string section = Sections.All.FirstOrDefault(
                    s => string.Equals(s, property.Name, StringComparison.OrdinalIgnoreCase));
                if (section is null || result.Contains(section))
                {
                    continue;
                }

                if (!SectionParses(section, property.Value))
                {
                    result.Add(section);
                }
            }
        }
        catch (JsonException) { result.Clear(); }
        catch (ArgumentException) { result.Clear(); }
        catch (InvalidOperationException) { result.Clear(); }
        catch (FormatException) { result.Clear(); }

        return result;
    }

    /// <summary>
    /// The deserialized value is discarded: only whether the call throws matters. A JSON null value
    /// therefore counts as parsing.
    /// </summary>
    private static bool SectionParses(string section, JsonElement value)
    {
        try
        {
            switch (section)
            {
                case Sections.Pack:
                    JsonSerializer.Deserialize<PositionsPack>(value.GetRawText(), SerializerOptions);
                    break;
                case Sections.Quality:
                    JsonSerializer.Deserialize<PositionsQuality>(value.GetRawText(), SerializerOptions);
                    break;
                case Sections.Own:
                    JsonSerializer.Deserialize<PositionsOwnTrack>(value.GetRawText(), SerializerOptions);
                    break;
                // The events section is the only remaining case, since Sections.All holds exactly
                // four names.
                default:
                    JsonSerializer.Deserialize<List<PositionsEvent>>(value.GetRawText(), SerializerOptions);
                    break;
            }

            return true;
        }
        catch (JsonException) { return false; }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// Copies the root object property by property, skipping the listed names and writing the
    /// others unchanged. Returns null if the text cannot be re-read.
    /// </summary>
    private static string WithoutProperties(string json, IReadOnlyCollection<string> names)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            using var ms = new MemoryStream();
            // The writer must be disposed, which flushes its buffered output, before ms.ToArray
            // runs. Reading the stream inside this block could return incomplete JSON.
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                // A non-object root makes EnumerateObject throw InvalidOperationException, which
                // is caught below and returns null.
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    if (names.Any(n => string.Equals(n, property.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    property.WriteTo(writer);
                }

                writer.WriteEndObject();
            }

            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (JsonException) { return null; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// These are the section names that TryParseKeepingSections can strip. They match the camelCase
    /// property names.
    /// </summary>
    public static class Sections
    {
        public const string Pack = "pack";
        public const string Quality = "quality";
        public const string Own = "own";
        public const string Events = "events";

        public static readonly IReadOnlyList<string> All = new[] { Pack, Quality, Own, Events };
    }

    public static class EventKinds
    {
        public const string Death = "death";
        public const string Kill = "kill";

        /// <summary>
        /// Kind lookups are ordinal and case-sensitive, so "Death" is an unknown kind.
        /// </summary>
        public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
        {
            Death, Kill
        };
    }

    public static class SpotKinds
    {
        public const string Hill = "hill";
        public const string Site = "site";
        public const string Goal = "goal";
        public const string Callout = "callout";

        public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
        {
            Hill, Site, Goal, Callout
        };
    }

    public static class DotKinds
    {
        public const string Teammate = "teammate";
        public const string Enemy = "enemy";

        public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
        {
            Teammate, Enemy
        };
    }
}

/// <summary>
/// The map pack the coordinates were placed with: its art file name, its
/// hash and the ranked-mode information for the map.
/// </summary>
public sealed class PositionsPack
{
    /// <summary>
    /// ValidatePack checks this field against ArtPattern and rejects any "..".
    /// </summary>
    public string Art { get; set; }

    /// <summary>
    /// When present, this must be exactly 64 hexadecimal digits in either case.
    /// </summary>
    public string Sha256 { get; set; }

    [JsonConverter(typeof(LenientObjectConverter<PositionsRanked>))]
    public PositionsRanked Ranked { get; set; }

    /// <summary>
    /// The ranked object only when its map status is a known word.
    /// </summary>
    [JsonIgnore]
    public PositionsRanked KnownRanked
    {
        // The status test is ordinal, so a map value of "Current" yields null here while the
        // Ranked object itself stays as it was read.
        get
        {
            string map = Ranked?.Map;
            return map is not null && PositionsRanked.MapStatuses.Contains(map) ? Ranked : null;
        }
    }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

/// <summary>
/// Ranked-mode information the pack reports for the map.
/// </summary>
public sealed class PositionsRanked
{
    /// <summary>
    /// The known map status words; anything else is treated as unstated.
    /// </summary>
    public static readonly IReadOnlySet<string> MapStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "current", "former", "never"
    };

    [JsonConverter(typeof(LenientStringConverter))]
    public string Map { get; set; }

    public List<string> Modes { get; set; }

    [JsonConverter(typeof(LenientStringConverter))]
    public string Mode { get; set; }

    public bool? Eligible { get; set; }

    public bool? TextSaysRanked { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

/// <summary>
/// Placement quality: sample counts, coverage, match score and the dots
/// quality block.
/// </summary>
public sealed class PositionsQuality
{
    /// <summary>
    /// Samples, Live and Placed may be absent, but ValidateQuality rejects negative values.
    /// </summary>
    public int? Samples { get; set; }

    public int? Live { get; set; }

    public int? Placed { get; set; }

    /// <summary>
    /// ValidateQuality requires a present coverage to be finite and within 0..1, and a present
    /// median NCC to be within -1..1.
    /// </summary>
    public double? Coverage { get; set; }

    public double? MedianNcc { get; set; }

    [JsonConverter(typeof(LenientObjectConverter<PositionsDotsQuality>))]
    public PositionsDotsQuality Dots { get; set; }

    /// <summary>
    /// The visible area only when all four of its sides are known.
    /// </summary>
    [JsonIgnore]
    public PositionsVisibleArea KnownVisible
    {
        get
        {
            // The chain walks Dots, then View, then Visible, so a missing level at any point
            // yields null.
            var raw = Dots?.View?.Visible;
            return raw is not null && raw.IsKnown ? raw : null;
        }
    }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

/// <summary>
/// The dots quality block. Only <c>view</c> is named here; everything else
/// rides the extension data.
/// </summary>
public sealed class PositionsDotsQuality
{
    [JsonConverter(typeof(LenientObjectConverter<PositionsDotsView>))]
    public PositionsDotsView View { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

/// <summary>
/// The dot-arrow view sample: the arrow position in crop pixels (the crop is
/// 257x240) and the projection from crop pixels into map units.
/// </summary>
public sealed class PositionsDotsView
{
    /// <summary>
    /// These crop dimensions bound the arrow position in KnownArrow. Both edges are inclusive.
    /// </summary>
    public const double CropWidth = 257d;
    public const double CropHeight = 240d;

    [JsonConverter(typeof(LenientObjectConverter<PositionsVisibleArea>))]
    public PositionsVisibleArea Visible { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }

    /// <summary>
    /// The arrow position and the units-per-pixel scales, only when both are
    /// finite pairs, the arrow lies within the crop and both scales are
    /// between 0 and 1.
    /// </summary>
    [JsonIgnore]
    public (double tailX, double tailY, double unitsPerPxX, double unitsPerPxY)? KnownArrow
    {
        // The arrow and scale pairs are not named members; they are read from "arrow" and
        // "unitsPerPx" in the extension data.
        get
        {
            if (!TryPair("arrow", out double axX, out double axY)
                || !TryPair("unitsPerPx", out double scaleX, out double scaleY))
            {
                return null;
            }

            // Example: arrow [128.5, 200] with unitsPerPx [0.02, 0.03] is returned. Arrow [300,
            // 10] gives null because 300 exceeds 257, and a scale of exactly 0 or 1 also gives
            // null.
            bool inFrame = axX is >= 0d and <= CropWidth && axY is >= 0d and <= CropHeight;
            bool usableScales = scaleX is > 0d and < 1d && scaleY is > 0d and < 1d;
            return inFrame && usableScales ? (axX, axY, scaleX, scaleY) : null;
        }
    }

    private bool TryPair(string key, out double a, out double b)
    {
        // Both outputs are zeroed first so that every failure path leaves them defined.
        a = b = 0d;
        if (Extra is null
            || !Extra.TryGetValue(key, out var item)
            || item.ValueKind != JsonValueKind.Array
            || item.GetArrayLength() != 2)
        {
            return false;
        }

        var first = item[0];
        var second = item[1];
        // The ValueKind checks run before TryGetDouble because TryGetDouble throws on an element
        // that is not a number. The && chain stops at the first failed check.
        return first.ValueKind == JsonValueKind.Number
            && second.ValueKind == JsonValueKind.Number
            && first.TryGetDouble(out a)
            && second.TryGetDouble(out b)
            && double.IsFinite(a)
            && double.IsFinite(b);
    }
}

/// <summary>The share visible on each side of the player.</summary>
public sealed class PositionsVisibleArea
{
    /// <summary>Each side is above 0 and at most 1 when known.</summary>
    public double? Ahead { get; set; }

    /// <summary>
    /// Behind, Left and Right follow the same rule as Ahead: above 0 and at most 1 when known.
    /// </summary>
    public double? Behind { get; set; }

    public double? Left { get; set; }

    public double? Right { get; set; }

    /// <summary>All four sides are usable as a complete boundary picture.</summary>
    [JsonIgnore]
    public bool IsKnown =>
        IsSide(Ahead) && IsSide(Behind) && IsSide(Left) && IsSide(Right);

    /// <summary>
    /// A slope from the extension data, only when it is a finite number below
    /// 1 in magnitude; anything else is absent.
    /// </summary>
    [JsonIgnore]
    public double? KnownAheadSlope => Slope("aheadSlope");

    [JsonIgnore]
    public double? KnownBehindSlope => Slope("behindSlope");

    /// <summary>
    /// Zero is excluded and one is included, so a side of 0 makes IsKnown false.
    /// </summary>
    private static bool IsSide(double? side) => side is > 0d and <= 1d;

    private double? Slope(string key)
    {
        // Example: an aheadSlope of 0.5 is returned, while -1, a string or a missing key all give
        // null.
        if (Extra is null
            || !Extra.TryGetValue(key, out var item)
            || item.ValueKind != JsonValueKind.Number
            || !item.TryGetDouble(out double value)
            || !double.IsFinite(value)
            || Math.Abs(value) >= 1d)
        {
            return null;
        }

        return value;
    }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

/// <summary>
/// Holds the player's own track as [tMs, x, y, headingDeg] samples. The initializer means a missing
/// "samples" property reads as an empty list, while an explicit null stays null for ValidateOwn to
/// reject.
/// </summary>
public sealed class PositionsOwnTrack
{
    public List<int?[]> Samples { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}
