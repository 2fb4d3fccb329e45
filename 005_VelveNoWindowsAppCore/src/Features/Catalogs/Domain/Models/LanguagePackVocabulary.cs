using VelveNo.WindowsApp.Core.Common;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// Turns language packs into lexicon entries and pattern alternates — the one place that
/// knows a pack is vocabulary for a game rather than text to draw (domain layer, pure).
/// <para>
/// The invariants a pack is held to:
/// </para>
/// <list type="bullet">
/// <item>Keys in <c>modes</c>/<c>maps</c>/<c>playlists</c>/<c>terms</c> are catalog ids. Every
/// one resolves or its entries are skipped and reported.</item>
/// <item>Two entities of the same kind must not fold to the same text. Colliding entries are
/// dropped and reported; the pack keeps the rest.</item>
/// <item>Mode-variant qualifiers follow the same rule: a <c>mode_variants</c> entry only qualifies
/// a mode whose names the pack had accepted AND that declares the variant in the catalog.
/// A variant the catalog does not declare is reported.</item>
/// </list>
/// </summary>
public static class LanguagePackVocabulary
{
    /// <param name="issues">
    /// Resolution faults are appended here when supplied.
    /// </param>
    public static IReadOnlyList<LanguagePackAlias> Build(
        GameCatalog catalog, IEnumerable<LanguagePack> packs, List<LanguagePackIssue>? issues = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        var aliases = new List<LanguagePackAlias>();
        // Each kind starts pre-seeded with the catalog's own folded names, so a pack entry that
        // reads like another entity's existing name is rejected as a collision rather than
        // silently shadowing it.
        var owners = new Dictionary<CatalogEntityKind, Dictionary<string, string>>
        {
            [CatalogEntityKind.Mode] = EnglishAliases(catalog, CatalogEntityKind.Mode),
            [CatalogEntityKind.Map] = EnglishAliases(catalog, CatalogEntityKind.Map),
            [CatalogEntityKind.Playlist] = EnglishAliases(catalog, CatalogEntityKind.Playlist),
            [CatalogEntityKind.Term] = EnglishAliases(catalog, CatalogEntityKind.Term),
        };

        // Mode lookups use the catalog's canonical id, so pack keys differing only in case resolve
        // to the same mode.
        var modes = catalog.Modes.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);
        var catalogVariants = new HashSet<string>(
            catalog.ModeVariants.Select(v => v.Id.Trim()), StringComparer.OrdinalIgnoreCase);

        // The owner maps are shared across packs, so a later pack cannot claim text an earlier
        // pack already gave to a different entity.
        foreach (var pack in packs)
        {
            void Report(string section, string id, string? value, string message)
                => issues?.Add(new LanguagePackIssue(
                    pack.Key, section, id, value, message));

            bool Register(CatalogEntityKind kind, string section, string entityId, string text,
                string? variant, string? evidence)
            {
                // Collisions are judged on the folded text, but the stored alias keeps the pack's
                // trimmed original spelling.
                string alias = OcrText.Compact(text);
                if (alias.Length == 0)
                {
                    Report(section, entityId, text, "empty after folding");
                    return false;
                }
                var map = owners[kind];
                // Re-registering text that already folds to the same entity is allowed; only a
                // different owner counts as a collision, compared case-insensitively.
                if (map.TryGetValue(alias, out string? owner) && !string.Equals(owner, entityId, StringComparison.OrdinalIgnoreCase))
                {
                    Report(section, entityId, text, $"reads as {owner}, another {kind.ToString().ToLowerInvariant()}");
                    return false;
                }
                // TryAdd keeps the first owner, so an entity re-adding its own alias does not
                // change the map.
                map.TryAdd(alias, entityId);
                aliases.Add(new LanguagePackAlias(kind, entityId, text.Trim(), variant, pack.Language, evidence));
                return true;
            }

            // Modes whose lexicon entries the pack ACTUALLY ACCEPTED. Mode-variant qualifiers are
            // joined only onto these, so a variant over a dropped or colliding mode adds nothing.
            var acceptedModePhrases = new Dictionary<string, List<LanguagePackEntry>>(StringComparer.OrdinalIgnoreCase);
            void AddGroup(CatalogEntityKind kind, string section,
                Dictionary<string, List<LanguagePackEntry>>? entries, Func<string, string?> canonicalId)
            {
                foreach (var (id, list) in entries ?? new())
                {
                    // A null return means the key is not a catalog id; the whole entry list under
                    // it is skipped with one report.
                    var entityId = canonicalId(id);
                    if (entityId is null)
                    {
                        Report(section, id, null, $"no {kind.ToString().ToLowerInvariant()} with this id in catalog {catalog.GameId} {catalog.CatalogVersion}");
                        continue;
                    }

                    foreach (var item in list ?? new())
                    {
                        // A null value becomes empty, which Register reports as empty after
                        // folding instead of throwing.
                        bool accepted = Register(kind, section, entityId, item.Value ?? string.Empty, null, item.Evidence ?? pack.DefaultEvidence);
                        // Only accepted mode names are kept, so qualifiers below never build on a
                        // name that was dropped or collided.
                        if (accepted && kind == CatalogEntityKind.Mode)
                        {
                            if (!acceptedModePhrases.TryGetValue(entityId, out var phrases))
                                acceptedModePhrases[entityId] = phrases = [];
                            phrases.Add(item);
                        }
                    }
                }
            }

            AddGroup(CatalogEntityKind.Mode, "modes", pack.Modes,
                id => modes.TryGetValue(id, out var mode) ? mode.Id : null);
            AddGroup(CatalogEntityKind.Map, "maps", pack.Maps,
                id => catalog.Maps.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase))?.Id);
            AddGroup(CatalogEntityKind.Playlist, "playlists", pack.Playlists,
                id => catalog.Playlists.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))?.Id);
            AddGroup(CatalogEntityKind.Term, "terms", pack.Terms,
                id => (catalog.Terms ?? []).FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))?.Id);

            foreach (var (id, qualifiers) in pack.ModeVariants ?? new())
            {
                var variant = id.Trim();
                // Lowercased because the mode's declared-variant dictionary is probed with this
                // key, and its comparer is not known here.
                var variantKey = variant.ToLowerInvariant();

                // The catalog set ignores case, so only trimming and casing of the pack key matter
                // for this check.
                if (!catalogVariants.Contains(variantKey))
                {
                    Report("mode_variants", id, null, $"not a mode variant catalog {catalog.GameId} declares ({string.Join(", ", catalogVariants)})");
                    continue;
                }

                foreach (var (item, isPrefix) in (qualifiers?.Prefix ?? []).Select(q => (q, true))
                    .Concat((qualifiers?.Suffix ?? []).Select(q => (q, false))).ToList())
                {
                    // A qualifier that folds to nothing would only reproduce the bare mode name,
                    // so it is reported and skipped.
                    if (OcrText.Compact(item.Value).Length == 0)
                    {
                        Report("mode_variants", id, item.Value, "empty qualifier");
                        continue;
                    }

                    // Join order is part of the alias: a prefix qualifier leads the mode name,
                    // a suffix qualifier trails it.
                    foreach (var (modeId, phrases) in acceptedModePhrases)
                    {
                        if (!modes.TryGetValue(modeId, out var modeDef))
                            continue;
                        // A mode only takes a qualifier when its catalog aliases list at least one
                        // text for this variant; otherwise the variant is silently skipped for
                        // that mode.
                        if (modeDef.Aliases?.Variants is not { } declaredVariants
                            || !declaredVariants.TryGetValue(variantKey, out var existingVariants)
                            || existingVariants is null || existingVariants.Count == 0)
                            continue;

                        foreach (var phrase in phrases)
                        {
                            // With prefix "Ranked" and mode phrase "Duel", a prefix gives "Ranked
                            // Duel" and a suffix gives "Duel Ranked".
                            string joined = isPrefix
                                ? item.Value.Trim() + " " + phrase.Value.Trim()
                                : phrase.Value.Trim() + " " + item.Value.Trim();
                            // The joined text goes through the same folding and collision check as
                            // plain names, so a join that reads as another mode is dropped and
                            // reported.
                            Register(CatalogEntityKind.Mode, "mode_variants", modeDef.Id, joined, variantKey,
                                item.Evidence ?? phrase.Evidence ?? pack.DefaultEvidence);
                        }
                    }
                }
            }
        }

        return aliases;
    }

    /// <summary>
    /// Merged regex alternation per pattern role (<c>"match_title"</c>, …), in pack file order,
    /// duplicate-free. Empty when no pack contributes one.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> PatternAlternates(IEnumerable<LanguagePack> packs)
    {
        var roles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in packs)
        {
            foreach (var (role, items) in pack.Patterns ?? new())
            {
                foreach (var item in items ?? [])
                {
                    // Blank alternates are skipped so an empty branch never enters the merged
                    // alternation.
                    if (string.IsNullOrWhiteSpace(item.Value))
                        continue;
                    // Role names are trimmed and matched ignoring case, so "Match_Title " and
                    // "match_title" merge.
                    if (!roles.TryGetValue(role.Trim(), out var alternates))
                        roles[role.Trim()] = alternates = [];
                    // Duplicates are detected by exact ordinal text; the first occurrence fixes
                    // its position.
                    if (!alternates.Contains(item.Value, StringComparer.Ordinal))
                        alternates.Add(item.Value);
                }
            }
        }

        return roles.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.OrdinalIgnoreCase);
    }

    internal static Dictionary<string, string> EnglishAliases(GameCatalog catalog, CatalogEntityKind kind)
    {
        // Ordinal comparison is enough because keys are already folded by Compact.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        void Add(string entityId, IEnumerable<string> texts)
        {
            foreach (string text in texts)
            {
                string alias = OcrText.Compact(text);
                // TryAdd means that when two catalog entities fold to the same text, the one
                // listed first owns it.
                if (alias.Length > 0)
                    map.TryAdd(alias, entityId);
            }
        }

        switch (kind)
        {
            case CatalogEntityKind.Mode:
                foreach (var e in catalog.Modes)
                    Add(e.Id, new[] { e.Id, e.DisplayName }.Concat(e.DetectionPatterns).Concat(Flattened(e.Aliases)));
                break;
            case CatalogEntityKind.Map:
                foreach (var e in catalog.Maps)
                    Add(e.Id, new[] { e.Id, e.DisplayName }.Concat(e.DetectionPatterns).Concat(Flattened(e.Aliases)));
                break;
            case CatalogEntityKind.Playlist:
                foreach (var e in catalog.Playlists)
                    Add(e.Id, new[] { e.Id, e.DisplayName }.Concat(e.DetectionPatterns).Concat(Flattened(e.Aliases)));
                break;
            case CatalogEntityKind.Term:
                foreach (var e in catalog.Terms ?? [])
                    Add(e.Id, new[] { e.Id, e.DisplayName }.Concat(e.DetectionPatterns).Concat(Flattened(e.Aliases)));
                break;
        }
        return map;
    }

    /// <summary>
    /// Null variant lists inside the dictionary are treated as empty.
    /// </summary>
    internal static IEnumerable<string> Flattened(Aliases? aliases)
        => aliases is null
            ? []
            : aliases.Exact.Concat(aliases.Tokens).Concat(aliases.Variants.Values.SelectMany(v => v ?? []));
}
