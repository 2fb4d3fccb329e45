namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// Turns the <c>(?#lang:ID)</c> slots of a detection policy's regexes into whatever a
/// language pack lists for the pattern set ID, so the regexes also match localized text.
/// Each alternate is appended to the slot as <c>|(?:…)</c>; a regex without slots, or one
/// the alternates would make invalid, is used as written.
/// </summary>
public sealed class LanguagePatternExpander
{
    /// <summary>(?#lang:ID) – a slot for the pattern set ID's language alternates to fill.</summary>
    public static readonly Regex Slot = new(
        @"\(\?#lang:([a-z0-9_\-]+)\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>No alternates – for a compile without any language pack.</summary>
    public static LanguagePatternExpander None { get; } = new(null, null, null);

    /// <summary>
    /// Alternates are tested with these same options, so a pack's validity check agrees with what
    /// the compile accepts.
    /// </summary>
    private static readonly RegexOptions CompileOptions =
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _alternates;
    private readonly ILogger? _logger;

    public LanguagePatternExpander(
        IReadOnlyDictionary<string, IReadOnlyList<string>>? alternates,
        DetectionPolicyJson? policy,
        ILogger? logger)
    {
        _logger = logger;

        // Set names are case-insensitive here, matching NamedIds, so "Death_Method" fills a
        // (?#lang:death_method) slot.
        var checkedAlternates =
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var (setName, values) in alternates ?? new Dictionary<string, IReadOnlyList<string>>())
        {
            var valid = new List<string>();
            foreach (var value in values)
            {
                if (!IsValidAlternate(value, out var error))
                {
                    _logger?.LogWarning(
                        "Language pack pattern '{Id}' alternate '{Alternate}' left out: {Error}",
                        setName,
                        value,
                        error);
                }
                else
                {
                    valid.Add(value);
                }
            }

            // A set whose alternates were all dropped is left out, so a slot for it stays as
            // written instead of being filled with nothing.
            if (valid.Count > 0) checkedAlternates[setName] = valid;
        }

        _alternates = checkedAlternates;

        if (policy != null && _alternates.Count > 0)
        {
            var named = NamedIds(policy);
            // Such ids are only logged; they stay in _alternates, which is harmless because no
            // slot or set asks for them.
            foreach (var id in _alternates.Keys.Where(k => !named.Contains(k)))
            {
                _logger?.LogWarning(
                    "Language pack pattern id '{Id}' names no pattern set or (?#lang:{Id}) slot in policy {Version}; left out",
                    id,
                    id,
                    policy.PolicyVersion);
            }
        }
    }

    /// <summary>True when there are alternates to expand slots with.</summary>
    public bool HasAlternates => _alternates.Count > 0;


    /// <summary>
    /// The regex with its placeholders expanded into the pack's alternates,
    /// ready to compile. Each alternate is wrapped in (?: … ).
    /// </summary>
    public string Expand(string regex)
    {
        // The checks short-circuit so that regexes without slots, the common case, are never
        // recompiled.
        if (string.IsNullOrEmpty(regex) || _alternates.Count == 0 ||
            !regex.Contains("(?#lang:", StringComparison.Ordinal))
        {
            return regex;
        }

        // The slot itself is a regex comment and matches nothing, so "(a|b)(?#lang:x)" with
        // alternates c and d becomes "(a|b)|(?:c)|(?:d)". The alternates are joined at the slot's
        // own nesting level, which is why slots belong inside the group they extend.
        var expanded = Slot.Replace(regex, m =>
            _alternates.TryGetValue(m.Groups[1].Value, out var alternates)
                ? string.Concat(alternates.Select(a => "|(?:" + a + ")"))
                : m.Value);

        // Returning the original instance keeps callers' equality checks, such as the validator's
        // unchanged test, reliable.
        if (ReferenceEquals(expanded, regex) || expanded == regex)
            return regex;

        try
        {
            // The compile only tests validity. Each alternate compiles alone, but joined with the
            // rest of the regex it can still fail, for example through a duplicate group name.
            _ = new Regex(expanded, CompileOptions);
            return expanded;
        }
        catch (ArgumentException ex)
        {
            // Can happen when an alternate is not quite a regex the way we wrapped it.
            _logger?.LogWarning(
                "Language pack alternates make '{Regex}' invalid ({Error}); using it as written",
                regex,
                ex.Message);
            return regex;
        }
    }

    /// <summary>
    /// The alternates a pack lists for a pattern set (e.g. "death_method") –
    /// empty when the pack has none.
    /// </summary>
    public IReadOnlyList<string> SetAlternates(string setName) =>
        _alternates.TryGetValue(setName, out var alternates) ? alternates : Array.Empty<string>();

    /// <summary>
    /// True when the regex compiles once wrapped as the expander wraps alternates –
    /// what a pack author can check a pattern alternate against.
    /// </summary>
    public static bool IsValidAlternate(string alternate, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(alternate))
        {
            error = "empty";
            return false;
        }

        try
        {
            // The same (?: ) wrapping as Expand, so an unbalanced ')' inside an alternate cannot
            // close a group outside it.
            _ = new Regex("(?:" + alternate + ")", CompileOptions);
            return true;
        }
        catch (ArgumentException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>The slot ids (pattern-set names) a regex has.</summary>
    public static IEnumerable<string> SlotIds(string regex) =>
        string.IsNullOrEmpty(regex)
            ? Enumerable.Empty<string>()
            : Slot.Matches(regex).Select(m => m.Groups[1].Value);

    /// <summary>
    /// What a policy makes nameable as a pattern set: its pattern-set names and the
    /// (?#lang:…) slots its regexes have – a pack <c>patterns</c> entry for anything
    /// else is left out, so a pack author can check against this set.
    /// </summary>
    public static HashSet<string> NamedIds(DetectionPolicyJson policy)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Set names count as ids even when no regex has a slot for them, so SetAlternates lookups
        // by set name stay valid.
        foreach (var (name, set) in policy.Patterns ?? new Dictionary<string, PatternSet>())
        {
            ids.Add(name);
            foreach (var regex in set?.Values ?? new List<string>())
                ids.UnionWith(SlotIds(regex));
        }
        foreach (var eventDef in policy.SemanticEvents ?? new List<SemanticEventDefinition>())
        {
            foreach (var trigger in eventDef.Triggers.SelectMany(t => t.Evidence))
                if (trigger.Operator == EvidenceOperator.Matches)
                    ids.UnionWith(SlotIds(trigger.Value));
            foreach (var extraction in eventDef.Extract?.Values ?? Enumerable.Empty<DataExtraction>())
                ids.UnionWith(SlotIds(extraction.Pattern));
        }
        return ids;
    }
}
