namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Common;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// Validates a language pack – the checks run over the pack itself:
///
/// Structure:
///   - title names the catalog game, language and pack_version are well formed,
///   - no entry is empty, and no evidence is given as an empty text,
///   - unknown keys are "_" comments,
///   - the vocabulary built from the pack and its sibling packs reports no
///     issue for the pack.
///
/// With a policy at hand:
///   - patterns names a pattern set or a (?#lang:…) slot,
///   - pattern alternates are valid regex on their own and have no accented letters,
///   - a policy regex left unchanged even though the pack has an alternate for
///     one of its slots means the alternate made it invalid.
/// </summary>
public static class LanguagePackValidator
{
    /// <summary>
    /// Lower case only, so "fr-FR" is rejected; "es-mx" and "fr" pass.
    /// </summary>
    private static readonly Regex LanguageTag = new(
        @"^[a-z]{2,3}(?:-[a-z0-9]{2,8})*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly three numeric parts: "1.2.3" passes, while "1.2" and "1.2.3-beta" fail.
    /// </summary>
    private static readonly Regex Version = new(
        @"^\d+\.\d+\.\d+$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Every validation issue of the pack – to be shown to its author before
    /// the pack ships.
    ///   catalog: the game's catalog, so keys can be checked against it and
    ///            against the master names of sibling packs,
    ///   policy: when given, patterns and pattern placeholders are checked
    ///           against it too,
    ///   otherPacks: packs of the same game; those with a different language
    ///            are built into the vocabulary together with the pack.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        LanguagePack pack,
        GameCatalog catalog,
        DetectionPolicyJson? policy,
        IEnumerable<LanguagePack>? otherPacks = null)
    {
        var issues = new List<string>();

        if (!string.Equals(pack.Title, catalog.GameId, StringComparison.Ordinal))
            issues.Add($"title '{pack.Title}' is not catalog game id '{catalog.GameId}'");
        // A null language or version is matched as empty and reported, not thrown.
        if (!LanguageTag.IsMatch(pack.Language ?? string.Empty))
            issues.Add($"language '{pack.Language}' is not a lower-case language tag (fr, es, es-mx)");
        if (!Version.IsMatch(pack.PackVersion ?? string.Empty))
            issues.Add($"pack_version '{pack.PackVersion}' is not x.y.z");

        foreach (var key in pack.ExtensionData?.Keys ?? Enumerable.Empty<string>())
            if (!key.StartsWith('_'))
                issues.Add($"unknown key '{key}' (comments start with '_')");

        foreach (var entry in pack.Entries())
        {
            var where = entry.Placement == null
                ? $"{entry.Section}.{entry.Id}"
                : $"{entry.Section}.{entry.Id}.{entry.Placement}";

            if (string.IsNullOrWhiteSpace(entry.Entry.Value))
                issues.Add($"{where}: empty entry");
            // An absent evidence is allowed; only an evidence that is present but blank is
            // reported.
            if (entry.Entry.Evidence is { } evidence && string.IsNullOrWhiteSpace(evidence))
                issues.Add($"{where}: empty evidence");
        }

        var packIssues = new List<LanguagePackIssue>();
        // Sibling packs with the same language, and the pack itself, are dropped before the pack
        // is appended once, so it is never built against a second copy of its own language.
        var allPacks = (otherPacks ?? Enumerable.Empty<LanguagePack>())
            .Where(p => !ReferenceEquals(p, pack) &&
                        !string.Equals(p.Language, pack.Language, StringComparison.OrdinalIgnoreCase))
            .Append(pack);
        LanguagePackVocabulary.Build(catalog, allPacks, packIssues);
        // The vocabulary reports issues for every pack built, but only this pack's issues belong
        // in its report.
        issues.AddRange(packIssues
            .Where(i => i.PackKey == pack.Key)
            .Select(i => i.ToString()));

        if (policy != null)
        {
            var namedSlots = LanguagePatternExpander.NamedIds(policy);

            foreach (var (id, alternates) in pack.Patterns ?? new Dictionary<string, List<LanguagePackEntry>>())
            {
                if (!namedSlots.Contains(id))
                    issues.Add($"patterns.{id}: names no pattern set or (?#lang:{id}) slot in policy {policy.PolicyVersion}");

                // An alternate that fails to compile gets only the regex issue; the accent check
                // runs only on ones that compile.
                foreach (var alternate in alternates ?? new List<LanguagePackEntry>())
                    if (!LanguagePatternExpander.IsValidAlternate(alternate.Value, out var reason))
                        issues.Add($"patterns.{id} '{alternate.Value}': not a regex ({reason})");
                    // Matching runs per event over text that arrives accent-folded
                    // (OcrText.FoldDiacritics), so such accents would never match.
                    else if (alternate.Value.Any(c => c > 127 &&
                                                      char.IsLetter(c) &&
                                                      OcrText.FoldDiacritics(c.ToString()) != c.ToString()))
                        issues.Add($"patterns.{id} '{alternate.Value}': has an accented letter, but regexes run on accent-folded text");
            }

            // The expander is built from this pack alone and without a logger, so it expands
            // exactly what the pack would contribute.
            var expander = new LanguagePatternExpander(
                LanguagePackVocabulary.PatternAlternates(new[] { pack }), null, null);

            foreach (var regex in PolicyRegexes(policy))
            {
                // An unchanged result while the pack fills one of the regex's slots can only mean
                // the expanded regex failed to compile. A regex whose slots the pack does not fill
                // is not reported.
                if (expander.Expand(regex) == regex &&
                    LanguagePatternExpander.SlotIds(regex).Any(id => pack.Patterns?.ContainsKey(id) == true))
                    issues.Add($"the alternates leave policy regex '{regex}' invalid, so the compiler keeps it as written");
            }
        }

        return issues;
    }

    /// <summary>The regexes a policy may run over event text.</summary>
    private static IEnumerable<string> PolicyRegexes(DetectionPolicyJson policy)
    {
        // Null pattern sets and null maps are skipped, so a partly filled policy yields fewer
        // regexes rather than throwing.
        foreach (var patterns in policy.Patterns?.Values ?? Enumerable.Empty<PatternSet>())
            foreach (var regex in patterns?.Values ?? new List<string>())
                yield return regex;

        foreach (var eventDef in policy.SemanticEvents ?? new List<SemanticEventDefinition>())
        {
            foreach (var trigger in eventDef.Triggers
                         .SelectMany(t => t.Evidence))
            {
                // Only Matches evidence holds a regex; other operators compare plain values.
                if (trigger.Operator == EvidenceOperator.Matches && !string.IsNullOrEmpty(trigger.Value))
                    yield return trigger.Value;
            }

            foreach (var extraction in eventDef.Extract?.Values ?? Enumerable.Empty<DataExtraction>())
                if (!string.IsNullOrEmpty(extraction.Pattern))
                    yield return extraction.Pattern;
        }
    }
}
