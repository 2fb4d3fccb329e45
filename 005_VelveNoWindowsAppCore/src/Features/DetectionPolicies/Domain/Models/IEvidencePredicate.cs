using System;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Interface for evidence predicates.
/// </summary>
public interface IEvidencePredicate
{
    /// <summary>
    /// Evaluates the predicate.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="temporalFilter">The temporal filter.</param>
    /// <returns>A tuple of (requiredMatched, requiredTotal, optionalMatched, evidenceData).</returns>
    (float requiredMatched, float requiredTotal, float optionalMatched, Dictionary<string, object> evidenceData) Evaluate(IEvidenceContext context, Func<EvidenceSample, bool> temporalFilter);
}
