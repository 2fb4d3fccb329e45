using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Common;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
/// Evaluates data-driven region read gates from a configuration. The gate can name another
/// region whose text lives in the plan's sibling buffer, or fall back to the match-state latch
/// for a gate filled by code.
/// </summary>
public sealed class RegionReadGate : IRegionReadGate
{
    private readonly Func<string, string?> _retainedText;
    private readonly Func<string, string, int, IReadOnlySet<string>?, bool> _matchesCatalog;

    public RegionReadGate(
        Func<string, string?> retainedText,
        Func<string, string, int, IReadOnlySet<string>?, bool> matchesCatalog)
    {
        _retainedText = retainedText;
        _matchesCatalog = matchesCatalog;
    }

    public bool ShouldRead(OcrRegion region, string? gateRegionText)
    {
        var condition = region.ReadIf;
        if (condition == null)
        {
            return true;
        }

        // The gate region's text is preferred from the plan's sibling buffer; the match-state
        // latch is the fallback for gates filled by code.
        var gateText = !string.IsNullOrWhiteSpace(gateRegionText)
            ? gateRegionText
            : _retainedText(condition.RegionId);
        if (string.IsNullOrWhiteSpace(gateText))
        {
            // With no gate text from either source, the gated region is skipped.
            return false;
        }

        if (condition.Pattern != null)
        {
            try
            {
                // Diacritics are folded before matching, so patterns should be written without
                // accents.
                return condition.Pattern.IsMatch(OcrText.FoldDiacritics(gateText));
            }
            catch (RegexMatchTimeoutException)
            {
                // A regex timeout errs toward reading the region rather than skipping it.
                return true;
            }
        }

        if (condition.CatalogRef is { Length: > 0 } catalog && condition.FuzzyThreshold is { } threshold)
        {
            return _matchesCatalog(gateText, catalog, threshold, condition.AllowedIds);
        }

        // A condition with no pattern and no complete catalog reference gates nothing once gate
        // text is present.
        return true;
    }
}
