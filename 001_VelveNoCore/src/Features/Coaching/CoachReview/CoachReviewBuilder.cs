using VelveNo.Models.DTO.Coaching;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Coaching.CoachReview;

/// <summary>
/// The shareable read model's story. The engine has already scored every
/// candidate moment against the player's goals; this chooses WHICH of those
/// decided moments to show - the at-most-2 that matter most, the one theme, and
/// how often - and shapes them to the contract. It does not re-score, invent
/// timings, or run a model: every number it prints is one the engine computed,
/// and whether a line prints at all is the engine's baseline gate, not this
/// builder's.
///
/// Extracted out of CoachingService: the shareable card and the advanced
/// tab read the same decided set, and neither surface can turn a decided moment
/// into a recommendation. The engine passes the two by-route enrichments in as
/// closures (the player's own nodes and ranked <baseline, theme, fights> for
/// matchUsual; the pick's at-a-glance line for rankLine) because both need engine
/// state the value space does not have - the closures keep that decision in the
/// engine without punching the shape back out.
/// </summary>
public static class CoachReviewBuilder
{
    /// <summary>
    /// The player's own typical (the median of his CLEAN rounds) becomes the
    /// usual of a pick's metric, but a median of two is shown nowhere.
    /// </summary>
    public const int UsualMinN = 3;

    /// <summary>The length cap on the example list - the card names three and the page names the whole set.</summary>
    public const int PatternExamples = 3;

    /// <summary>reason for why CoachReview is absent when there is no candidate at all.</summary>
    public const string ReasonNoCandidates = "noCandidates";

    public static CoachReviewDto Build(
        CoachReviewBlock block,
        CoachReviewSelection selection,
        Func<CoachReviewCandidate, CoachReviewUsualDto?>? matchUsual = null,
        Func<CoachReviewCandidate, CoachReviewRankLineDto?>? rankLine = null
    )
    {
        // A negative fight count is floored to zero. Match lines are copied before any early
        // return, so an absent review still carries them.
        var dto = new CoachReviewDto { Of = Math.Max(0, block.FightCount), Input = block.Input };
        dto.MatchLines = block
            .MatchLines.Select(l => new CoachReviewMatchLineDto
            {
                Type = l.Type,
                Value = l.Value,
                Basis = l.Basis,
                Unit = l.Unit,
                Pct = l.Pct,
            })
            .ToList();
        // A block the route marked absent keeps its own reason; a blank reason becomes null rather
        // than an empty string.
        if (!block.IsPresent)
        {
            dto.Status = "absent";
            // "noCandidates" explains an absence in const because it is not
            // misleading to fight data; an insufficient-fights/
            // singleFightScope is data from the route, and comes in as one.
            dto.Reason = string.IsNullOrWhiteSpace(block.Reason) ? null : block.Reason;
            return dto;
        }

        // A present block with no picks is reported as absent with the builder's own reason, and
        // no pattern, themes or notes are built.
        if (selection == null || selection.Picks.Count == 0)
        {
            dto.Status = "absent";
            dto.Reason = ReasonNoCandidates;
            return dto;
        }

        dto.Status = "present";
        dto.Picks = selection.Picks.Select(p => MapPick(p, matchUsual, rankLine)).ToList();
        dto.Picked = dto.Picks.Count;
        // Of can never read below Picked, so the card never claims more picks than fights, even
        // when FightCount is zero or negative.
        dto.Of = Math.Max(dto.Of, dto.Picked);

        var pattern = selection.Pattern;
        if (pattern != null)
        {
            var picked = selection
                .Picks.FirstOrDefault(p => p.Candidate.Type == pattern.Type)
                ?.Candidate;
            var examples = new List<CoachReviewCandidate>();
            if (picked != null)
                examples.Add(picked);
            // Fills the remaining slots by cost, highest first; a null cost sorts as zero. With a
            // pick present, at most two more are taken, for three in all; without one, three. Ties
            // fall to the ordinal id so the order is stable between runs.
            examples.AddRange(
                block
                    .Candidates.Where(c => c.Type == pattern.Type && c != picked)
                    .OrderByDescending(c => c.Cost ?? 0)
                    .ThenBy(c => c.Id, StringComparer.Ordinal)
                    .Take(PatternExamples - examples.Count)
            );
            dto.Pattern = new CoachReviewPatternDto
            {
                Type = pattern.Type,
                Count = pattern.Count,
                Fights = pattern.Fights.ToList(),
                PickId = picked?.Id,
                Examples = examples.Select(Example).ToList(),
            };
        }

        dto.MatchNotes = selection.MatchNotes.Select(MatchNote).ToList();
        dto.Themes = selection
            .Themes.Select(theme => new CoachReviewPatternDto
            {
                Type = theme.Type,
                Count = theme.Count,
                Fights = theme.Fights.ToList(),
                PickId = selection.Picks.FirstOrDefault(p => p.Candidate.Type == theme.Type)?.Candidate.Id,
                Examples = block
                    .Candidates.Where(c => c.Type == theme.Type)
                    .OrderBy(c => c.StartMs)
                    .ThenBy(c => c.Id, StringComparer.Ordinal)
                    .Select(Example)
                    .ToList(),
            })
            .ToList();
        // Must run after Themes is filled: a theme with no printable example is dropped here, and
        // the pattern card goes with it when its type is no longer listed.
        AlignThemes(dto);
        return dto;
    }

    /// <summary>
    /// The theme cards keep only the themes with an example to print; the
    /// pattern card is dropped when its type is no longer among them.
    /// </summary>
    public static void AlignThemes(CoachReviewDto dto)
    {
        // Null or empty themes are left untouched, and the pattern card then stays as built.
        if ((dto.Themes == null) || (dto.Themes.Count <= 0))
            return;
        dto.Themes = ShownThemes(dto.Themes);
        var card = dto.Pattern;
        if ((card != null) && !dto.Themes.Any(t => string.Equals(t.Type, card.Type, StringComparison.Ordinal)))
            dto.Pattern = null;
    }

    /// <summary>what the themes card renders - the engine's themes minus anything with no example to print;</summary>
    public static List<CoachReviewPatternDto> ShownThemes(IEnumerable<CoachReviewPatternDto> themes) =>
        (themes ?? Array.Empty<CoachReviewPatternDto>()).Where(t => (t != null) && ((t.Examples ?? new()).Any(x => (x != null)))).ToList();

    /// <summary>
    /// The advanced tab's call list: every candidate the route decided - in the
    /// pick set or not - marked by whether the stored document picked it. The
    /// stored document is the snapshot: its CoachReview judged the unmoved block,
    /// and a route that re-judges a moved one would state two different sets.
    /// </summary>
    public static List<CoachReviewCallDto> Calls(CoachReviewBlock block, CoachReviewDto stored)
    {
        if (!block.IsPresent)
            return new List<CoachReviewCallDto>();

        // TryAdd, and each id once: the contract says every id in the list is distinct.
        var picks = new Dictionary<string, CoachReviewPickDto>(StringComparer.Ordinal);
        // Null picks and empty ids are skipped; with a duplicate id the first stored pick is kept.
        foreach (var pick in stored.Picks ?? new List<CoachReviewPickDto>())
        {
            if ((pick != null) && !string.IsNullOrEmpty(pick.Id))
                picks.TryAdd(pick.Id, pick);
        }

        // Match notes never appear in the call list. Order is by start time, then ordinal id, so
        // the list is stable.
        return block.Candidates.Where(c => !CoachReviewSelector.IsMatchNote(c))
            .OrderBy(c => c.StartMs)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .Select(c =>
            {
                // A candidate whose id is absent from the stored picks is marked as not in the
                // review and falls back to its own baseline usual with no rank.
                var pick = picks.GetValueOrDefault(c.Id);
                return new CoachReviewCallDto
                {
                    Id = c.Id,
                    Fight = c.Fight,
                    Type = c.Type,
                    Tag = c.Tag,
                    Tape = Tape(c),
                    Evidence = new Dictionary<string, double>(c.Evidence, StringComparer.Ordinal),
                    EvidenceText = new Dictionary<string, string>(c.EvidenceText, StringComparer.Ordinal),
                    Usual = pick?.Usual ?? BaselineUsual(c),
                    Rank = pick?.Rank,
                    Moments = Moments(c),
                    Overlay = Overlay(c),
                    Why = c.Why,
                    Window = Window(c),
                    InCoachReview = pick != null,
                };
            })
            .ToList();
    }

    private static CoachReviewExampleDto Example(CoachReviewCandidate c)
    {
        return new CoachReviewExampleDto
        {
            Id = c.Id,
            Fight = c.Fight,
            Tape = Tape(c),
            Window = Window(c),
        };
    }

    private static CoachReviewMatchNoteDto MatchNote(CoachReviewCandidate c)
    {
        return new CoachReviewMatchNoteDto
        {
            Id = c.Id,
            Type = c.Type,
            Tag = c.Tag,
            Evidence = new Dictionary<string, double>(c.Evidence, StringComparer.Ordinal),
            EvidenceText = new Dictionary<string, string>(c.EvidenceText, StringComparer.Ordinal),
            Window = Window(c),
        };
    }

    private static CoachReviewPickDto MapPick(
        CoachReviewSelectedPick pick,
        Func<CoachReviewCandidate, CoachReviewUsualDto?>? matchUsual,
        Func<CoachReviewCandidate, CoachReviewRankLineDto?>? rankLine
    )
    {
        var c = pick.Candidate;
        var dto = new CoachReviewPickDto
        {
            Id = c.Id,
            Fight = c.Fight,
            Type = c.Type,
            Tag = pick.Tag,
            GoalId = pick.GoalId,
            MetricId = c.MetricId,
            Skill = c.Skill,
            Tape = Tape(c),
            Evidence = new Dictionary<string, double>(c.Evidence, StringComparer.Ordinal),
            EvidenceText = new Dictionary<string, string>(c.EvidenceText, StringComparer.Ordinal),
        };
        // The candidate's own baseline wins; the engine's closure is asked only when the evidence
        // carries no usual with enough rounds.
        dto.Usual = BaselineUsual(c) ?? matchUsual?.Invoke(c);
        dto.Rank = rankLine?.Invoke(c);
        dto.Moments = Moments(c);
        dto.Overlay = Overlay(c);
        dto.Why = c.Why;
        dto.PairId = pick.PairId;
        dto.Window = Window(c);
        var map = c.Map;
        dto.Map = map == null
            ? null
            : new CoachReviewMapDto
            {
                Hill = map.HillId,
                HillX = map.HillPoint?.Item1,
                HillY = map.HillPoint?.Item2,
                Deaths = map.Deaths.Select(d => new CoachReviewMapDeathDto { TMs = d.TMs, X = d.X, Y = d.Y }).ToList(),
                CentreX = map.Centre?.Item1,
                CentreY = map.Centre?.Item2,
                Side = map.Side,
                RadiusM = map.RadiusM,
            };
        return dto;
    }

    private static List<CoachReviewMomentDto> Moments(CoachReviewCandidate c)
    {
        return c.Moments.Select(m => new CoachReviewMomentDto { K = m.K, TMs = m.TMs }).ToList();
    }

    /// <summary>
    /// The frame overlay's geometry: the frame size, the enemy boxes, the
    /// crosshair and its ring, and the chips at their frames.
    /// </summary>
    private static CoachReviewOverlayDto? Overlay(CoachReviewCandidate c)
    {
        var o = c.Overlay;
        if (o == null)
            return null;
        return new CoachReviewOverlayDto
        {
            FrameWidth = o.FrameWidth,
            FrameHeight = o.FrameHeight,
            Enemy = o.Enemy.Select(b => new CoachReviewBoxDto
                {
                    TMs = b.TMs,
                    X1 = b.X1,
                    Y1 = b.Y1,
                    X2 = b.X2,
                    Y2 = b.Y2,
                    Conf = b.Conf,
                })
                .ToList(),
            Crosshair = o.Crosshair == null
                ? null
                : new CoachReviewCrosshairDto
                {
                    X = o.Crosshair.X,
                    Y = o.Crosshair.Y,
                    RingPct = o.Crosshair.RingPct,
                },
            Chips = o.Chips.Select(ch => new CoachReviewChipDto { TMs = ch.TMs, K = ch.K }).ToList(),
        };
    }

    private static CoachReviewWindowDto? Window(CoachReviewCandidate c)
    {
        var w = c.Window;
        if (w == null)
            return null;
        return new CoachReviewWindowDto
        {
            Kind = w.Kind,
            N = w.N,
            StartMs = w.StartMs,
            EndMs = w.EndMs,
            Label = w.Label,
        };
    }

    /// <summary>
    /// The player's typical value, from a candidate's OWN published evidence -
    /// never recomputed. The count is read back from the evidence, and the usual
    /// is shown only once it reaches UsualMinN.
    /// </summary>
    public static CoachReviewUsualDto? BaselineUsual(CoachReviewCandidate c)
    {
        // Without usualMs there is nothing to show, whatever usualN says.
        if (!c.Evidence.TryGetValue("usualMs", out var value))
            return null;

        // The count arrives as a double and is rounded: 2.6 becomes 3 and passes the minimum,
        // while 2.4 becomes 2 and is rejected. A missing count reads as zero.
        var n = c.Evidence.TryGetValue("usualN", out var count) ? (int)Math.Round(count) : 0;
        if (n < UsualMinN)
            return null;

        return new CoachReviewUsualDto
        {
            Value = value,
            N = n,
            Basis = "baseline",
            Unit = "ms",
        };
    }

    private static CoachReviewTapeDto Tape(CoachReviewCandidate c)
    {
        return new CoachReviewTapeDto
        {
            StartMs = c.StartMs,
            EndMs = c.EndMs,
            KeyMs = c.KeyMs,
            SyncMs = c.SyncMs,
        };
    }
}
