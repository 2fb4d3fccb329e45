/*
 * Builds lookup tables over a GameCatalog once, in the constructor, and answers id, alias,
 * display-name, image, icon and rank queries from them. BuildIndexes runs first and fills the
 * per-kind id dictionaries, the parent-to-child lists and NormalizedToId. BuildFoldedIndexes then
 * adds language pack aliases, which only fill gaps and never replace catalog entries.
 * NormalizedToId holds text that is lowercased with spaces removed. The per-kind folded maps hold
 * OcrText.Compact keys and serve only TryResolveFolded. Every dictionary ignores case, and no
 * query method changes any index after construction.
 */
using VelveNo.WindowsApp.Core.Common;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// Indexed version of GameCatalog for O(1) resolution and efficient lookups
/// </summary>
public sealed class IndexedCatalog
{
    public GameCatalog Source { get; }
    public Dictionary<string, PlaylistDefinition> PlaylistsById { get; }
    public Dictionary<string, ModeDefinition> ModesById { get; }
    public Dictionary<string, MapDefinition> MapsById { get; }
    public Dictionary<string, TermDefinition> TermsById { get; }
    /// <summary>
    /// Each playlist gets a list of the modes that name it. A mode naming an unknown playlist id is
    /// added to no list.
    /// </summary>
    public Dictionary<string, List<ModeDefinition>> ModesByPlaylistId { get; }
    public Dictionary<string, List<MapDefinition>> MapsByModeId { get; }
    /// <summary>
    /// Values mix ids of every entity kind. When two entities share a normalized alias, the one
    /// written last keeps it: playlists, then modes, maps, terms, and finally Source.Aliases.
    /// </summary>
    public Dictionary<string, string> NormalizedToId { get; }

    /// <summary>
    /// Language pack vocabulary for the catalog's entities. Each alias is indexed
    /// alongside the catalog's own patterns and resolves onto the English definition.
    /// </summary>
    public IReadOnlyList<LanguagePackAlias> PackAliases { get; }

    /// <summary>
    /// Pack aliases pre-folded per kind: Compact(Text) -> EntityId.
    /// </summary>
    private readonly Dictionary<CatalogEntityKind, Dictionary<string, string>> _foldedToId = new();

    public IndexedCatalog(GameCatalog source, IReadOnlyList<LanguagePackAlias>? packAliases = null)
    {
        Source = source;
        // A null pack list becomes empty, so the later loops need no null check.
        PackAliases = packAliases ?? Array.Empty<LanguagePackAlias>();

        // Ignore-case comparers let "Dust2" and "dust2" reach the same entry.
        PlaylistsById = new(StringComparer.OrdinalIgnoreCase);
        ModesById = new(StringComparer.OrdinalIgnoreCase);
        MapsById = new(StringComparer.OrdinalIgnoreCase);
        TermsById = new(StringComparer.OrdinalIgnoreCase);
        ModesByPlaylistId = new(StringComparer.OrdinalIgnoreCase);
        MapsByModeId = new(StringComparer.OrdinalIgnoreCase);
        NormalizedToId = new(StringComparer.OrdinalIgnoreCase);

        // This order matters: BuildFoldedIndexes uses TryAdd, so running it second keeps catalog
        // patterns and explicit aliases ahead of pack text.
        BuildIndexes();
        BuildFoldedIndexes();
    }

    private void BuildFoldedIndexes()
    {
        foreach (var alias in PackAliases)
        {
            // The key ignores alias.Kind and uses the same lowercase, space-stripped form as
            // AddNormalizationEntries. TryAdd keeps any catalog id already stored under that text.
            NormalizedToId.TryAdd(
                alias.Text.ToLowerInvariant().Replace(" ", ""), alias.EntityId);
        }

        // Any has no folded map of its own. TryResolveFolded covers it by walking the per-kind
        // maps.
        foreach (var kind in new[]
        {
            CatalogEntityKind.Playlist, CatalogEntityKind.Mode,
            CatalogEntityKind.Map, CatalogEntityKind.Term,
        })
        {
            // The English definitions first: they are the baseline every localized alias
            // resolves onto.
            var map = LanguagePackVocabulary.EnglishAliases(Source, kind);
            // Pack aliases are added with TryAdd, so an English entry already holding the same
            // folded key is kept.
            foreach (var alias in PackAliases.Where(a => a.Kind == kind))
            {
                var folded = OcrText.Compact(alias.Text);
                // An alias that folds to nothing is skipped, so it cannot claim the empty key.
                if (folded.Length > 0)
                {
                    map.TryAdd(folded, alias.EntityId);
                }
            }

            _foldedToId[kind] = map;
        }
    }

    /// <summary>
    /// Resolves OCR-read game text against the folded English and pack aliases.
    /// <c>Any</c> searches playlist, mode and map text.
    /// </summary>
    public bool TryResolveFolded(string? text, CatalogEntityKind kind, out string entityId)
    {
        entityId = string.Empty;
        // The input is folded with the same OcrText.Compact used at build time, so both sides
        // compare in one form. Empty folded text returns false before any lookup.
        var folded = OcrText.Compact(text);
        if (folded.Length == 0)
        {
            return false;
        }

        // Any tries playlist, then mode, then map, and the first hit wins. Terms are reached only
        // when Term is asked for by name.
        foreach (var k in kind == CatalogEntityKind.Any
            ? new[] { CatalogEntityKind.Playlist, CatalogEntityKind.Mode, CatalogEntityKind.Map }
            : new[] { kind })
        {
            if (_foldedToId.TryGetValue(k, out var map) && map.TryGetValue(folded, out var id))
            {
                entityId = id;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This is a linear scan over every pack alias. The entity id is compared ignoring case.
    /// </summary>
    public IEnumerable<LanguagePackAlias> PackAliasesOf(CatalogEntityKind kind, string entityId) =>
        PackAliases.Where(a => a.Kind == kind && string.Equals(a.EntityId, entityId, StringComparison.OrdinalIgnoreCase));

    private void BuildIndexes()
    {
        foreach (var playlist in Source.Playlists)
        {
            // A duplicate playlist id replaces the earlier definition.
            PlaylistsById[playlist.Id] = playlist;
            // The empty list must exist before modes are indexed, because the mode loop only
            // appends to lists it finds.
            ModesByPlaylistId[playlist.Id] = [];

            AddNormalizationEntries(playlist.Id, playlist.DetectionPatterns);
            if (playlist.Aliases != null)
            {
                AddNormalizationEntries(playlist.Id, playlist.Aliases.Exact);
                AddNormalizationEntries(playlist.Id, playlist.Aliases.Tokens);
            }
        }

        foreach (var mode in Source.Modes)
        {
            ModesById[mode.Id] = mode;
            MapsByModeId[mode.Id] = [];

            // Playlists are already indexed at this point, so only ids missing from the catalog
            // are skipped.
            foreach (var playlistId in mode.Playlists)
            {
                if (ModesByPlaylistId.TryGetValue(playlistId, out var list))
                {
                    list.Add(mode);
                }
            }

            AddNormalizationEntries(mode.Id, mode.DetectionPatterns);
            if (mode.Aliases != null)
            {
                AddNormalizationEntries(mode.Id, mode.Aliases.Exact);
                AddNormalizationEntries(mode.Id, mode.Aliases.Tokens);
                // Each variant contributes its own pattern collection, and all of them point at
                // the base mode id.
                foreach (var variant in mode.Aliases.Variants.Values)
                {
                    AddNormalizationEntries(mode.Id, variant);
                }
            }
        }

        foreach (var map in Source.Maps)
        {
            MapsById[map.Id] = map;

            // Maps are indexed after modes, so MapsByModeId already holds a list for every
            // cataloged mode.
            foreach (var modeId in map.Modes)
            {
                if (MapsByModeId.TryGetValue(modeId, out var list))
                {
                    list.Add(map);
                }
            }

            AddNormalizationEntries(map.Id, map.DetectionPatterns);
            if (map.Aliases != null)
            {
                AddNormalizationEntries(map.Id, map.Aliases.Exact);
                AddNormalizationEntries(map.Id, map.Aliases.Tokens);
            }
        }

        // Terms may be absent from the catalog, in which case the collection expression stands in
        // as an empty sequence.
        foreach (var term in Source.Terms ?? [])
        {
            TermsById[term.Id] = term;

            AddNormalizationEntries(term.Id, term.DetectionPatterns);
            if (term.Aliases != null)
            {
                AddNormalizationEntries(term.Id, term.Aliases.Exact);
                AddNormalizationEntries(term.Id, term.Aliases.Tokens);
            }
        }

        // Final explicit aliases can override normalized entries
        foreach (var (alias, id) in Source.Aliases)
        {
            // These keys are stored exactly as given, not lowercased or stripped of spaces. A key
            // containing spaces is still found by TryResolveAlias's first lookup, which uses the
            // raw lowercased input.
            NormalizedToId[alias] = id;
        }
    }

    private void AddNormalizationEntries(string id, IEnumerable<string> patterns)
    {
        foreach (var pattern in patterns)
        {
            // Example: "Search and Destroy" becomes "searchanddestroy". An assignment, not TryAdd,
            // so a later entity takes over a shared key.
            var normalized = pattern.ToLowerInvariant().Replace(" ", "");
            NormalizedToId[normalized] = id;
        }
    }

    public string GetDisplayName()
    {
        return Source.GameName;
    }

    public string? GetModeVariantPrefix(string variant)
    {
        if (string.IsNullOrWhiteSpace(variant)) return null;
        // The variant is trimmed before comparison and the first matching variant is used. A blank
        // or whitespace prefix comes back as null.
        var prefix = Source.ModeVariants.FirstOrDefault(v => string.Equals(v.Id, variant.Trim(), StringComparison.OrdinalIgnoreCase))?.DisplayPrefix;
        return string.IsNullOrWhiteSpace(prefix) ? null : prefix.Trim();
    }

    /// <summary>
    /// Returns the human-readable display name for a catalog id, or null when no
    /// catalog entity of the requested kind uses that id. <c>Any</c> searches every
    /// entity class.
    /// </summary>
    public string? GetDisplayName(string? stableId, CatalogEntityKind kind = CatalogEntityKind.Any)
    {
        if (string.IsNullOrWhiteSpace(stableId))
        {
            return null;
        }

        switch (kind)
        {
            case CatalogEntityKind.Playlist:
                return PlaylistsById.TryGetValue(stableId, out var playlist) ? playlist.DisplayName : null;
            case CatalogEntityKind.Mode:
                return ModesById.TryGetValue(stableId, out var mode) ? mode.DisplayName : null;
            case CatalogEntityKind.Map:
                // Only maps go through TryGetMap, so a normalized map token works here. The Any
                // branch below uses MapsById, so it accepts exact map ids only.
                return TryGetMap(stableId, out var map) ? map.DisplayName : null;
            case CatalogEntityKind.Term:
                return TermsById.TryGetValue(stableId, out var term) ? term.DisplayName : null;
            case CatalogEntityKind.Any:
                if (PlaylistsById.TryGetValue(stableId, out playlist)) return playlist.DisplayName;
                if (ModesById.TryGetValue(stableId, out mode)) return mode.DisplayName;
                if (MapsById.TryGetValue(stableId, out map)) return map.DisplayName;
                if (TermsById.TryGetValue(stableId, out term)) return term.DisplayName;
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns the cataloged image URL for an exact map id or a normalized map token.
    /// Null when the id is unknown or the catalog entry has no image URL.
    /// </summary>
    public string? GetMapImageUrl(string? mapId)
    {
        if (string.IsNullOrWhiteSpace(mapId))
        {
            return null;
        }

        return TryGetMap(mapId, out var map) ? map.ImageUrl : null;
    }

    private bool TryGetMap(string idOrPattern, out MapDefinition map)
    {
        if (MapsById.TryGetValue(idOrPattern, out map))
        {
            return true;
        }

        // Unlike AddNormalizationEntries, this also trims. A normalized hit still fails when its
        // id belongs to a mode or playlist and not a map.
        var normalized = idOrPattern.Trim().ToLowerInvariant().Replace(" ", string.Empty);
        return NormalizedToId.TryGetValue(normalized, out var id) && MapsById.TryGetValue(id, out map);
    }

    /// <summary>
    /// Cataloged icon URL for an exact mode id, null when the id is unknown or the
    /// entry has no icon URL.
    /// </summary>
    public string? GetModeIconUrl(string? modeId)
    {
        if (string.IsNullOrWhiteSpace(modeId))
        {
            return null;
        }

        return ModesById.TryGetValue(modeId, out var mode) ? mode.IconUrl : null;
    }

    /// <summary>
    /// Ladder band for an SR, low end inclusive. An SR above every band falls into the
    /// highest band. Null for a negative SR, a missing ladder, or an SR below the
    /// highest band's floor that no band holds.
    /// </summary>
    public RankBandDefinition? GetRankBand(int sr)
    {
        if (sr < 0 || Source.RankLadder == null)
        {
            return null;
        }

        // Bands are tried in Order, and a band with no ceiling is open-ended. Example: with bands
        // 0–1000, 1000–2000 and 2000–2500, an SR of 1000 lands in the second band, because the low
        // end is inclusive.
        var ordered = Source.RankLadder.Bands.OrderBy(b => b.Order);
        var band = ordered.FirstOrDefault(b => sr >= b.SrFloor && (b.SrCeiling == null || sr < b.SrCeiling));
        if (band != null)
        {
            return band;
        }

        // In the example, an SR of 2600 fits no band, so it falls into the highest-Order band
        // (floor 2000). An SR in a gap below that floor returns null.
        var last = Source.RankLadder.Bands.OrderByDescending(b => b.Order).FirstOrDefault();
        return last == null || sr < last.SrFloor ? null : last;
    }

    /// <summary>
    /// The cataloged status a leaderboard position earns at this SR, or null when
    /// the position is unknown or no cataloged status admits both the SR and the
    /// position. The SR floor gates every status, so the position alone never
    /// promotes the displayed rank.
    /// </summary>
    public LeaderboardRankStatusDefinition? GetLeaderboardRankStatus(int sr, int? leaderboardPosition)
    {
        if (sr < 0 || leaderboardPosition == null || leaderboardPosition <= 0 || Source.RankLadder == null)
        {
            return null;
        }

        // Example: statuses (MinimumSr 4000, MaximumPosition 10) and (3500, 100). An SR of 3800 at
        // position 5 passes only the second status. An SR of 4200 at position 5 passes both, and
        // the smallest MaximumPosition wins, giving the first status.
        return Source.RankLadder.LeaderboardStatuses
            .Where(s => sr >= s.MinimumSr && leaderboardPosition <= s.MaximumPosition)
            .OrderBy(s => s.MaximumPosition)
            .FirstOrDefault();
    }

    public bool TryResolveExact(string type, string id, out string? resolvedId)
    {
        resolvedId = null;
        if (string.IsNullOrWhiteSpace(id)) return false;
        // Only the id is lowercased, not the type, so "Map:x" and "map:x" are different keys.
        // Entries of this shape can only come from stored text that already contains the colon
        // form.
        var key = type + ":" + id.ToLowerInvariant();
        if (NormalizedToId.TryGetValue(key, out var val))
        {
            resolvedId = val;
            return true;
        }
        // The fallback returns id exactly as passed, not the catalog's own casing, and an
        // unrecognized type returns false.
        switch (type.ToLowerInvariant())
        {
            case "playlist":
                if (PlaylistsById.ContainsKey(id))
                {
                    resolvedId = id;
                    return true;
                }

                break;
            case "mode":
                if (ModesById.ContainsKey(id))
                {
                    resolvedId = id;
                    return true;
                }

                break;
            case "map":
                if (MapsById.ContainsKey(id))
                {
                    resolvedId = id;
                    return true;
                }

                break;
            case "term":
                if (TermsById.ContainsKey(id))
                {
                    resolvedId = id;
                    return true;
                }

                break;
        }
        return false;
    }
    /// <summary>
    /// Alias resolution by type is the same lookup as TryResolveExact.
    /// </summary>
    public bool TryResolveAlias(string type, string alias, out string? resolvedId) => TryResolveExact(type, alias, out resolvedId);

    public CatalogMatch? TryResolveExact(string input, CatalogEntityKind kind = CatalogEntityKind.Any)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // The ignore-case dictionaries already handle case, and the returned match carries the
        // catalog's own Id and DisplayName. Terms are never searched here. Exact hits score 1.0.
        var lowerInput = input.ToLowerInvariant();

        if ((kind == CatalogEntityKind.Any || kind == CatalogEntityKind.Playlist) && PlaylistsById.TryGetValue(lowerInput, out var exactPlaylist))
        {
            return new CatalogMatch(exactPlaylist.Id, exactPlaylist.DisplayName, CatalogEntityKind.Playlist, 1.0);
        }

        if ((kind == CatalogEntityKind.Any || kind == CatalogEntityKind.Mode) && ModesById.TryGetValue(lowerInput, out var exactMode))
        {
            return new CatalogMatch(exactMode.Id, exactMode.DisplayName, CatalogEntityKind.Mode, 1.0);
        }

        if ((kind == CatalogEntityKind.Any || kind == CatalogEntityKind.Map) && MapsById.TryGetValue(lowerInput, out var exactMap))
        {
            return new CatalogMatch(exactMap.Id, exactMap.DisplayName, CatalogEntityKind.Map, 1.0);
        }

        return null;
    }

    public CatalogMatch? TryResolveAlias(string input, CatalogEntityKind kind = CatalogEntityKind.Any)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var lowerInput = input.ToLowerInvariant();

        // 1. Try the normalized alias index first
        if (NormalizedToId.TryGetValue(lowerInput, out var id) || NormalizedToId.TryGetValue(lowerInput.Replace(" ", ""), out id))
        {
            // An id present under several kinds resolves to the first requested one, checked in
            // playlist, mode, map order. Alias hits score 0.9, and terms are never returned.
            if (PlaylistsById.TryGetValue(id, out var playlist))
            {
                if (kind == CatalogEntityKind.Any || kind == CatalogEntityKind.Playlist)
                    return new CatalogMatch(playlist.Id, playlist.DisplayName, CatalogEntityKind.Playlist, 0.9);
            }
            if (ModesById.TryGetValue(id, out var mode))
            {
                if (kind == CatalogEntityKind.Any || kind == CatalogEntityKind.Mode)
                    return new CatalogMatch(mode.Id, mode.DisplayName, CatalogEntityKind.Mode, 0.9);
            }
            if (MapsById.TryGetValue(id, out var map))
            {
                if (kind == CatalogEntityKind.Any || kind == CatalogEntityKind.Map)
                    return new CatalogMatch(map.Id, map.DisplayName, CatalogEntityKind.Map, 0.9);
            }
        }

        // 2. Fall back to an exact id match
        return TryResolveExact(input, kind);
    }
}
