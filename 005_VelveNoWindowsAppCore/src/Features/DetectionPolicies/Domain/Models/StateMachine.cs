/*
 * Drives a compiled state machine one tick at a time. Each tick either follows the current state's
 * timeout or fires the first eligible transition, and returns the action strings produced.
 * CompiledStateMachine holds the immutable definition with lower-cased state keys.
 * StateMachineRunner owns the changing position (current state, entry time, entry count, bounded
 * history) and gives transitions a read-only view of it through IStateContext. A transition yields
 * the old state's exit actions, then the new state's entry actions, then the transition's own Emit
 * list.
 */
using System.Collections.Immutable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Runtime for executing a compiled state machine instance.
/// </summary>
public sealed class StateMachineRunner
{
    private readonly CompiledStateMachine _machine;
    private readonly Queue<string> _history;
    private string _currentState;
    private DateTimeOffset _enteredAt;
    /// <summary>
    /// Counts every entry since construction, starting at 1 for the initial state, not only entries
    /// into the current state.
    /// </summary>
    private int _entryCount;
    private readonly Dictionary<string, object> _data;

    public string CurrentState => _currentState;
    public DateTimeOffset EnteredAt => _enteredAt;
    public TimeSpan TimeInState => DateTimeOffset.UtcNow - _enteredAt;
    public int StateEntryCount => _entryCount;
    /// <summary>
    /// Returns a new snapshot on each access, with the oldest left state first.
    /// </summary>
    public IReadOnlyList<string> History => [.. _history];

    public StateMachineRunner(CompiledStateMachine machine)
    {
        _machine = machine;
        _currentState = machine.InitialState;
        _enteredAt = DateTimeOffset.UtcNow;
        _entryCount = 1;
        _history = new Queue<string>(machine.MaxHistory);
        _data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Processes one frame. Returns the actions emitted by any transition taken.
    /// </summary>
    public IEnumerable<string> ProcessTick(IEnumerable<string> firedEvents, DateTimeOffset now)
    {
        var actions = new List<string>();
        // The indexer needs the current state to be a key of States. Transition targets are not
        // lower-cased here, so they have to match the lower-cased keys.
        var state = _machine.States[_currentState];

        // Check timeout
        if (state.Timeout.HasValue && now - _enteredAt > state.Timeout.Value
            && !string.IsNullOrEmpty(state.TimeoutTarget))
        {
            actions.AddRange(TransitionTo(state.TimeoutTarget, now));
            return actions;
        }

        // Check transitions (state-specific + global, ordered by priority descending, then target)
        var result = state.Transitions.Concat(_machine.GlobalTransitions)
            .OrderByDescending(t => t.Priority)
            .ThenBy(t => t.Target, StringComparer.Ordinal);

        foreach (var transition in result)
        {
            // A fresh context is built for each candidate; its TimeInState is measured against
            // DateTimeOffset.UtcNow, not against the tick's now.
            if (transition.CanFire(firedEvents, CreateStateContext()))
            {
                actions.AddRange(TransitionTo(transition.Target, now));
                actions.AddRange(transition.Emit);
                break;
            }
        }

        return actions;
    }

    private IEnumerable<string> TransitionTo(string targetState, DateTimeOffset now)
    {
        var actions = new List<string>();

        if (_machine.States.TryGetValue(_currentState, out var oldState))
        {
            actions.AddRange(oldState.OnExit);
        }

        if (_machine.TrackHistory)
        {
            // History records the state being left and drops the oldest first: with MaxHistory 2,
            // after leaving a, b and c it holds b, c.
            _history.Enqueue(_currentState);
            while (_history.Count > _machine.MaxHistory)
            {
                _history.Dequeue();
            }
        }

        _currentState = targetState;
        _enteredAt = now;
        // A self-transition also runs exit and entry actions and increases the count.
        _entryCount++;

        if (_machine.States.TryGetValue(_currentState, out var newState))
        {
            actions.AddRange(newState.OnEntry);
        }

        return actions;
    }

    private IStateContext CreateStateContext()
    {
        // The data dictionary is shared by reference. GetData ignores case and returns null for a
        // missing key.
        return new StateContextImpl(_currentState, _enteredAt, TimeInState, _entryCount, _data, History);
    }

    private sealed class StateContextImpl : IStateContext
    {
        private readonly IReadOnlyDictionary<string, object> _data;

        public StateContextImpl(
            string currentState,
            DateTimeOffset enteredAt,
            TimeSpan timeInState,
            int entryCount,
            IReadOnlyDictionary<string, object> data,
            IReadOnlyList<string> history)
        {
            CurrentState = currentState;
            EnteredAt = enteredAt;
            TimeInState = timeInState;
            StateEntryCount = entryCount;
            _data = data;
            History = history;
        }

        public string CurrentState { get; }
        public DateTimeOffset EnteredAt { get; }
        public TimeSpan TimeInState { get; }
        public int StateEntryCount { get; }
        public IReadOnlyList<string> History { get; }

        public object? GetData(string key)
        {
            return _data.TryGetValue(key, out var value) ? value : null;
        }
    }
}

/// <summary>
/// Compiled state machine definition ready for runtime.
/// </summary>
public sealed class CompiledStateMachine
{
    public string InitialState { get; }
    public ImmutableDictionary<string, CompiledState> States { get; }
    public ImmutableArray<CompiledStateTransition> GlobalTransitions { get; }
    public bool TrackHistory { get; }
    public int MaxHistory { get; }

    public CompiledStateMachine(
        string initialState,
        IReadOnlyDictionary<string, CompiledState> states,
        IEnumerable<CompiledStateTransition>? globalTransitions,
        bool trackHistory,
        int maxHistory)
    {
        InitialState = initialState.ToLowerInvariant();
        // Keys are lower-cased and then compared ordinally, so lookups must already be lower-case.
        States = states.ToImmutableDictionary(kvp => kvp.Key.ToLowerInvariant(), kvp => kvp.Value, StringComparer.Ordinal);
        GlobalTransitions = globalTransitions != null ? [.. globalTransitions] : ImmutableArray<CompiledStateTransition>.Empty;
        TrackHistory = trackHistory;
        // At least 1, so history keeps the last left state even when the input is zero or
        // negative.
        MaxHistory = Math.Max(1, maxHistory);
    }
}
