/*
 * Combines child evidence predicates so that all of them must hold. Each child is evaluated in
 * order, and its required, total and optional weights are summed and its evidence merged. The
 * first child with unmet required weight ends evaluation with nothing matched.
 */
using System.Collections.Immutable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Composite predicate that requires all child predicates to match.
/// </summary>
public sealed class AndPredicate : IEvidencePredicate
{
    private readonly ImmutableArray<IEvidencePredicate> _predicates;

    public IEnumerable<IEvidencePredicate> Predicates => _predicates;

    public AndPredicate(IEnumerable<IEvidencePredicate> predicates)
    {
        // Copies the sequence once, so later changes to the caller's collection do not alter
        // evaluation.
        _predicates = predicates.ToImmutableArray();
    }

    public (float requiredMatched, float requiredTotal, float optionalMatched, Dictionary<string, object> evidenceData) Evaluate(IEvidenceContext context, Func<EvidenceSample, bool> temporalFilter)
    {
        float requiredMatched = 0;
        float requiredTotal = 0;
        float optionalMatched = 0;
        var evidenceData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (var predicate in _predicates)
        {
            // On failure the result carries only the failing child's required total, so a child
            // returning (1, 2, 0) yields (0, 2, 0), along with evidence from earlier children
            // only.
            var (predRequiredMatched, predRequiredTotal, predOptionalMatched, predEvidenceData) = predicate.Evaluate(context, temporalFilter);

            // Strong evidence: stop immediately on first failure.
            if (predRequiredTotal > 0 && predRequiredMatched < predRequiredTotal)
                return (0, predRequiredTotal, 0, evidenceData); // Failed - stop immediately

            // Optional-only children that do not match return all zeros, so they never fail the
            // conjunction.
            requiredMatched += predRequiredMatched;
            requiredTotal += predRequiredTotal;
            optionalMatched += predOptionalMatched;
            
            foreach (var kvp in predEvidenceData)
            {
                // On a key clash, a later child's value replaces an earlier one, with keys
                // compared case-insensitively.
                evidenceData[kvp.Key] = kvp.Value;
            }
        }

        return (requiredMatched, requiredTotal, optionalMatched, evidenceData);
    }
}
