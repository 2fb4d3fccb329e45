using System.Collections.Immutable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Compiled transition with pre-computed condition delegate for runtime evaluation.
/// </summary>
public sealed class CompiledStateTransition
{
    /// <summary>Named built-in transition action emitted when a match must be removed.</summary>
    public const string AbortMatch = "abort_match";

    /// <summary>Named built-in transition action that removes an already-saved match.</summary>
    public const string DiscardMatch = "discard_match";

    /// <summary>
    /// Destination state (normalized to lowercase)
    /// </summary>
    public string Target { get; }

    /// <summary>
    /// Event that triggers this transition (optional, normalized to lowercase)
    /// </summary>
    public string? Event { get; }

    /// <summary>
    /// Pre-compiled condition delegate (null if no condition specified)
    /// </summary>
    public Func<IStateContext, bool>? Condition { get; }

    /// <summary>
    /// Evaluation priority (higher = evaluated first)
    /// </summary>
    public int Priority { get; }

    /// <summary>
    /// Actions/events to emit when this transition fires
    /// </summary>
    public ImmutableArray<string> Emit { get; }

    /// <summary>
    /// Named built-in transition effect. Prefer this over <see cref="Emit"/> for action meaning.
    /// </summary>
    public string? Action { get; }

    /// <summary>
    /// Determines whether this transition should abort/remove the current match.
    /// </summary>
    public bool AbortsMatch =>
        string.Equals(Action, AbortMatch, StringComparison.Ordinal) || DiscardsMatch;

    /// <summary>
    /// Determines whether this transition should remove a previously saved match.
    /// </summary>
    public bool DiscardsMatch =>
        string.Equals(Action, DiscardMatch, StringComparison.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="CompiledStateTransition"/> class with pre-compiled transition logic.
    /// </summary>
    /// <param name="target">The destination state (normalized to lowercase).</param>
    /// <param name="eventId">The event identifier (optional, normalized to lowercase).</param>
    /// <param name="condition">Pre-compiled condition delegate for runtime evaluation.</param>
    /// <param name="priority">The evaluation priority (higher = evaluated first).</param>
    /// <param name="emit">Actions/events to emit when this transition fires.</param>
    /// <param name="action">Optional named action (use "abort_match" to abort).</param>
    public CompiledStateTransition(
        string target,
        string? eventId,
        Func<IStateContext, bool>? condition,
        int priority,
        IEnumerable<string> emit,
        string? action = null)
    {
        // A null target throws here; the event is optional and stays null when absent.
        Target = target.ToLowerInvariant();
        Event = eventId?.ToLowerInvariant();
        Condition = condition;
        Priority = priority;
        // A null emit list becomes an empty array; entries are lowercased so they match lowercased
        // events.
        Emit = emit != null ? [.. emit.Select(e => e.ToLowerInvariant())] : ImmutableArray<string>.Empty;
        // Blank or whitespace actions collapse to null, and others are trimmed and lowercased, so
        // " Abort_Match " compares equal to AbortMatch with the ordinal checks in AbortsMatch and
        // DiscardsMatch.
        Action = string.IsNullOrWhiteSpace(action) ? null : action.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Determines if this transition can fire given current context.
    /// </summary>
    /// <param name="firedEvents">Events that have fired in the current evaluation cycle.</param>
    /// <param name="context">Current detection context with snapshots and session state.</param>
    /// <returns>True if this transition's event and condition are satisfied.</returns>
    public bool CanFire(IEnumerable<string> firedEvents, IStateContext context)
    {
        // Check event requirement
        if (!string.IsNullOrEmpty(Event) && !firedEvents.Any(e =>
            string.Equals(e, Event, StringComparison.OrdinalIgnoreCase)))
        {
            // A transition with an event fires only in a cycle where that event occurred; the
            // comparison ignores case, so fired events need not be lowercased.
            return false;
        }

        // Evaluate condition
        return Condition?.Invoke(context) ?? true;
    }
}
