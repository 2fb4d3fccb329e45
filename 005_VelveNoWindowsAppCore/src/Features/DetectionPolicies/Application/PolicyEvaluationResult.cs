/*
 * Carries the outcome of one detection policy evaluation: the detected events, the current state,
 * the session data, the state-transition events and the policy version.
 */
using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;

public sealed class PolicyEvaluationResult
{
    /// <summary>
    /// A shared placeholder with no events, empty session data and version 0.0. CurrentState is
    /// null here despite its declared type, so readers must check it.
    /// </summary>
    public static readonly PolicyEvaluationResult Empty = new()
    {
        DetectedEvents = Array.Empty<SemanticEventResult>(),
        CurrentState = null!,
        SessionData = new Dictionary<string, object>(),
        PolicyVersion = "0.0"
    };

    public required IReadOnlyList<SemanticEventResult> DetectedEvents { get; init; }
    public required string CurrentState { get; init; }
    public required IReadOnlyDictionary<string, object> SessionData { get; init; }
    public IReadOnlyList<string> StateTransitionEvents { get; init; } = Array.Empty<string>();
    public required string PolicyVersion { get; init; }
}
