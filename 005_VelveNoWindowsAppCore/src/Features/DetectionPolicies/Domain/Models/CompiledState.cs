using System.Collections.Immutable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Compiled, immutable state definition ready for efficient runtime evaluation.
/// </summary>
public sealed class CompiledState
{
    /// <summary>
    /// State name (normalized to lowercase)
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// State type
    /// </summary>
    public StateType Type { get; }

    /// <summary>
    /// Actions to execute on state entry
    /// </summary>
    public ImmutableArray<string> OnEntry { get; }

    /// <summary>
    /// Actions to execute on state exit
    /// </summary>
    public ImmutableArray<string> OnExit { get; }

    /// <summary>
    /// Compiled transitions for this state
    /// </summary>
    public ImmutableArray<CompiledStateTransition> Transitions { get; }

    /// <summary>
    /// Optional timeout duration
    /// </summary>
    public TimeSpan? Timeout { get; }

    /// <summary>
    /// Target state after timeout (normalized to lowercase)
    /// </summary>
    public string? TimeoutTarget { get; }

    /// <summary>
    /// Actions/events to emit after timeout
    /// </summary>
    public ImmutableArray<string> TimeoutEmit { get; }

    /// <summary>
    /// Custom sampling rate override (None = use defaults)
    /// </summary>
    public TimeSpan? SamplingRate { get; }

    /// <summary>
    /// Consecutive lobby snapshots required before entering unknown (gating state)
    /// </summary>
    public int? ConsecutiveLobbyThreshold { get; }

    /// <summary>
    /// When true, detection is suspended while in this state (Alt+Tab, loading).
    /// </summary>
    public bool SuspendDetection { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CompiledState"/> class with compiled state configuration.
    /// </summary>
    /// <param name="name">The state name (normalized to lowercase).</param>
    /// <param name="type">The state type classification.</param>
    /// <param name="onEntry">Actions to execute when entering the state.</param>
    /// <param name="onExit">Actions to execute when exiting the state.</param>
    /// <param name="transitions">Compiled state transitions from this state.</param>
    /// <param name="timeout">Optional timeout duration before auto-transition.</param>
    /// <param name="timeoutTarget">Target state after timeout expires.</param>
    /// <param name="timeoutEmit">Events/actions to emit after timeout.</param>
    /// <param name="samplingRate">Optional custom sampling rate override.</param>
    /// <param name="consecutiveLobbyThreshold">Required consecutive lobby snapshots to enter this state.</param>
    /// <param name="suspendDetection">When true, detection is suspended while in this state.</param>
    public CompiledState(
        string name,
        StateType type,
        IEnumerable<string> onEntry,
        IEnumerable<string> onExit,
        IEnumerable<CompiledStateTransition> transitions,
        TimeSpan? timeout,
        string? timeoutTarget,
        IEnumerable<string> timeoutEmit,
        TimeSpan? samplingRate,
        int? consecutiveLobbyThreshold,
        bool suspendDetection = false)
    {
        // Names, action lists and the timeout target are lowercased here so lookups elsewhere can
        // compare them ordinally; a null name throws here, since only the list arguments are
        // null-checked.
        Name = name.ToLowerInvariant();
        Type = type;
        // A null list becomes an empty array rather than a default one, so callers can enumerate
        // OnEntry without checking IsDefault; null entries inside the list would throw on
        // ToLowerInvariant.
        OnEntry = onEntry != null ? [.. onEntry.Select(e => e.ToLowerInvariant())] : ImmutableArray<string>.Empty;
        OnExit = onExit != null ? [.. onExit.Select(e => e.ToLowerInvariant())] : ImmutableArray<string>.Empty;
        // Transitions are copied in the order given and not sorted by Priority, so any ordering by
        // priority has to be done by whoever evaluates them.
        Transitions = transitions != null ? [.. transitions] : ImmutableArray<CompiledStateTransition>.Empty;
        Timeout = timeout;
        // Timeout and TimeoutTarget are stored independently; a timeout with a null target is
        // accepted as is.
        TimeoutTarget = timeoutTarget?.ToLowerInvariant();
        // Emitted names are lowercased like OnEntry, so an emit and a transition Event compare
        // equal regardless of how either was cased in the policy.
        TimeoutEmit = timeoutEmit != null ? [.. timeoutEmit.Select(e => e.ToLowerInvariant())] : ImmutableArray<string>.Empty;
        SamplingRate = samplingRate;
        ConsecutiveLobbyThreshold = consecutiveLobbyThreshold;
        // Defaults to false, so callers that omit it keep detection running in this state.
        SuspendDetection = suspendDetection;
    }
}
