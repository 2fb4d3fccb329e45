using VelveNo.Core.Features.Analysis.Services;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Band → tier projection. Reads the ladder off <c>SeasonConfig.Tiers</c> and
/// <c>Bands[i].Tier</c> only — no literal band names. The `tiers` block is
/// optional: a season with none gets one tier per distinct, non-blank <c>Band.Tier</c> string,
/// ordered by first appearance. Bands without a resolvable tier map to null; null inputs throw.
/// </summary>
public sealed class CohortLadder
{
    private readonly List<TierConfig> _tiers;
    private readonly Dictionary<string, TierConfig> _byId;
    private readonly Dictionary<string, string> _tierIdByBandId;

    /// <summary>
    /// Building _byId throws on a duplicate TierId, so a tiers block that repeats an id fails at
    /// construction.
    /// </summary>
    private CohortLadder(List<TierConfig> tiers, Dictionary<string, string> tierIdByBandId)
    {
        _tiers = tiers;
        _byId = tiers.ToDictionary(t => t.TierId, StringComparer.Ordinal);
        _tierIdByBandId = tierIdByBandId;
    }

    /// <summary>Throws when <paramref name="season"/> is null.</summary>
    public static CohortLadder? From(SeasonConfig? season)
    {
        ArgumentNullException.ThrowIfNull(season);
        return From(season.Bands, season.Tiers);
    }

    /// <summary>Throws when <paramref name="bands"/> is null.</summary>
    public static CohortLadder? From(
        IReadOnlyList<BandConfig>? bands, IReadOnlyList<TierConfig>? tiers)
    {
        ArgumentNullException.ThrowIfNull(bands);
        // Bands are ordered first so the fallback ladder takes tier names in band order, not in
        // input order.
        List<BandConfig> orderedBands = [.. bands.OrderBy(static b => b.Order)];

        List<TierConfig> orderedTiers;
        // An empty tiers list is treated like a missing one and falls through to the fallback
        // ladder.
        if (tiers is { Count: > 0 })
        {
            orderedTiers = [.. tiers.OrderBy(static t => t.Order)];
        }
        else
        {
            // Fallback path: synthesize the ladder from the bands' own Tier strings —
            // a season that ships no `tiers` block still gets a ladder.
            orderedTiers = [];
            foreach (string name in orderedBands
                .Select(static b => b.Tier)
                .Where(static n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.Ordinal))
            {
                // Fallback tiers are numbered 1, 2, 3 in first-appearance order and marked
                // SR-derived, so IsStatusTier is false for all of them.
                orderedTiers.Add(new TierConfig { TierId = TierIdFor(name), DisplayName = name, Order = orderedTiers.Count + 1, SrDerived = true });
            }
        }

        // Display name → tier id. On a duplicate DisplayName the first tier BY ORDER wins.
        // OrderBy is a stable sort, so equal-Order tiers keep their input order between
        // themselves; TryAdd keeps the first insertion and never overwrites.
        Dictionary<string, string> tierIdByName = new(StringComparer.Ordinal);
        foreach (TierConfig tier in orderedTiers.Where(static t => !string.IsNullOrWhiteSpace(t.DisplayName)))
            tierIdByName.TryAdd(tier.DisplayName, tier.TierId);

        Dictionary<string, string> tierIdByBandId = new(StringComparer.Ordinal);
        // A band naming an unknown tier gets no entry and later resolves to null; a repeated
        // BandId keeps the tier of its last band by Order.
        foreach (BandConfig band in orderedBands)
        {
            if (!string.IsNullOrWhiteSpace(band.Tier) && tierIdByName.TryGetValue(band.Tier, out string? tierId))
                tierIdByBandId[band.BandId] = tierId;
        }

        return new CohortLadder(orderedTiers, tierIdByBandId);
    }

    public IReadOnlyList<TierConfig> Tiers => _tiers;

    /// <summary>Null for null/unknown band ids or a band without a resolvable tier.</summary>
    public string? TierOfBand(string? bandId)
        => bandId is not null && _tierIdByBandId.TryGetValue(bandId, out string? tierId) ? tierId : null;

    /// <summary>
    /// The assigned tier id when it is a tier of this ladder; a null or unknown id
    /// falls back to <c>TierOfBand(bandId)</c>.
    /// </summary>
    public string? TierFor(string? bandId, string? assignedTierId)
        => assignedTierId is null || !_byId.ContainsKey(assignedTierId)
            ? TierOfBand(bandId)
            : assignedTierId;

    /// <summary>The next tier by <c>Order</c>. Null when top/unknown. Skips <c>Order</c> gaps.</summary>
    public string? NextTier(string? tierId)
        => tierId is not null && _byId.TryGetValue(tierId, out TierConfig? tier)
            ? _tiers.FirstOrDefault(t => t.Order > tier.Order)?.TierId : null;

    /// <summary>Whether the tier's displayed value is not SR-derived (<c>srDerived: false</c>).
    /// Null and unknown ids return false.</summary>
    public bool IsStatusTier(string? tierId)
        => tierId is not null && _byId.TryGetValue(tierId, out TierConfig? tier) && !tier.SrDerived;

    /// <summary>The tier's ladder <c>Order</c> (gaps allowed). Null for unknown ids.</summary>
    public int? TierOrder(string tierId)
        => _byId.TryGetValue(tierId, out TierConfig? tier) ? tier.Order : null;

    /// <summary>Whether the id is a tier of this ladder at all.</summary>
    public bool IsTier(string tierId) => _byId.ContainsKey(tierId);

    /// <summary>The tier's display name, falling back to <paramref name="tierId"/> itself for an
    /// unknown id or a blank display name.</summary>
    public string TierLabel(string tierId)
        => _byId.TryGetValue(tierId, out TierConfig? tier)
            && !string.IsNullOrWhiteSpace(tier.DisplayName)
                ? tier.DisplayName
                : tierId;

    /// <summary>Stable tier id derived from a tier name: lowercase, every run of non letter/digit
    /// characters collapsed to '_', leading/trailing '_' trimmed ("Rapier pearl" → "rapier_pearl").</summary>
    public static string TierIdFor(string tierName)
    {
        List<char> slug = new(tierName.Length);
        string normalized = tierName.Trim().ToLowerInvariant();
        for (int i = 0; i < normalized.Length; i++)
        {
            // Runs of spaces or punctuation become one '_' and leading ones are skipped, e.g. "
            // Gold -- II" gives "gold_ii".
            char ch = normalized[i];
            if (char.IsLetterOrDigit(ch))
                slug.Add(ch);
            else if (slug.Count > 0 && slug[^1] != '_')
                slug.Add('_');
        }
        // Only a trailing '_' can remain after the loop, since a leading one is never added.
        while (slug.Count > 0 && slug[^1] == '_')
            slug.RemoveAt(slug.Count - 1);
        // A name with no letters or digits yields an empty id.
        return new string(slug.ToArray());
    }
}
