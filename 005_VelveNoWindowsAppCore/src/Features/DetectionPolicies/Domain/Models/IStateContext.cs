/*
 * Declares read-only access to the current state, its entry time and duration, its entry count,
 * keyed data and history.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Context for state evaluation.
/// </summary>
public interface IStateContext
{
    string CurrentState { get; }
    DateTimeOffset EnteredAt { get; }
    TimeSpan TimeInState { get; }
    int StateEntryCount { get; }
    object? GetData(string key);
    IReadOnlyList<string> History { get; }
}
