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
    /// <returns>A tuple of (score, confidence, matchCount, details).</returns>
    (float Score, float Confidence, float MatchCount, Dictionary<string, object> Details) Evaluate(IEvidenceContext context, Func<EvidenceSample, bool>? temporalFilter);
}
