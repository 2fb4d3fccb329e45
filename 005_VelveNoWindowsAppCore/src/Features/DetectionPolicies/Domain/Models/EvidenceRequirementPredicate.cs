using System.Collections.Immutable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Predicate for a single evidence requirement (pattern, noise, histogram, OCR, etc.).
/// </summary>
public sealed class EvidenceRequirementPredicate : IEvidencePredicate
{
    private readonly CompiledEvidenceRequirement _requirement;

    public CompiledEvidenceRequirement Requirement => _requirement;

    public EvidenceRequirementPredicate(CompiledEvidenceRequirement requirement)
    {
        _requirement = requirement;
    }

    public (float requiredMatched, float requiredTotal, float optionalMatched, Dictionary<string, object> evidenceData) Evaluate(IEvidenceContext context, Func<EvidenceSample, bool> temporalFilter)
    {
        var evidenceData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        var requirementSatisfied = _requirement.IsSatisfied(context, temporalFilter, evidenceData);

        // Temporal-match memory: if the requirement doesn't hit within the trigger's window
        // but a prior satisfaction is still within SeenWithin, count it.
        if (!requirementSatisfied && _requirement is { SeenWithin: { } lookback, RecencyKey: { } key })
        {
            requirementSatisfied = context.WasEvidenceSeenWithin(key, lookback);
        }

        // Required requirements report their weight as the total even on failure, which lets
        // callers detect the shortfall.
        if (_requirement.Required)
        {
            if (!requirementSatisfied)
                return (0, _requirement.Weight, 0, evidenceData);
            return (_requirement.Weight, _requirement.Weight, 0, evidenceData);
        }
        else
        {
            // Optional requirements add nothing to the total, so missing them never lowers the
            // score.
            if (!requirementSatisfied)
                return (0, 0, 0, evidenceData);
            return (0, 0, _requirement.Weight, evidenceData);
        }
    }
}
