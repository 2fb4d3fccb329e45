using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;

/// <summary>
/// State-machine half of the evaluator: feeds a frame's detected events to the session's state
/// machine and acts on the transition taken.
/// </summary>
public sealed partial class PolicyEventEvaluator
{
    private const string LobbyDetectedEvent = "lobby_detected";

    /// <summary>
    /// Takes at most one transition per frame: the current state's and the global transitions,
    /// highest priority first, the first that can fire wins. Its on_exit/on_entry events and emit
    /// list are synthesised as semantic events; an abort_match or discard_match action publishes
    /// a MatchAbortDetected. A state's consecutive_lobby_threshold
    /// holds lobby_detected back until it has fired in that many frames in a row.
    /// </summary>
    private async Task ProcessStateTransitionsAsync(
        SessionState session,
        List<SemanticEventResult> detectedEvents,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var machine = session.StateMachine;
        var compiled = _compiledPolicy?.StateMachine;
        if (machine is null || compiled is null)
        {
            return;
        }

        var fired = detectedEvents.Select(e => e.EventId).ToList();
        var lobbySeen = fired.Contains(LobbyDetectedEvent, StringComparer.OrdinalIgnoreCase);
        session.ConsecutiveLobbyDetections = lobbySeen ? session.ConsecutiveLobbyDetections + 1 : 0;

        compiled.States.TryGetValue(machine.CurrentState.ToLowerInvariant(), out var state);
        if (lobbySeen && state?.ConsecutiveLobbyThreshold is { } threshold
            && session.ConsecutiveLobbyDetections < threshold)
        {
            fired.RemoveAll(e => string.Equals(e, LobbyDetectedEvent, StringComparison.OrdinalIgnoreCase));
        }

        var context = new PolicyEventAdapters.SessionStateContext(
            machine.CurrentState,
            machine.StateEnteredAt,
            now,
            machine.CurrentStateEntryCount,
            machine.StateHistory,
            session.Data!);

        var candidates = (state is null || state.Transitions.IsDefault
                ? Enumerable.Empty<CompiledStateTransition>()
                : state.Transitions)
            .Concat(compiled.GlobalTransitions)
            .OrderByDescending(t => t.Priority);

        var transition = candidates.FirstOrDefault(t => t.CanFire(fired, context));
        if (transition is null)
        {
            return;
        }

        var fromState = machine.CurrentState;
        var (success, transitionEvents) = machine.Transition(transition.Target, now);
        if (!success)
        {
            return;
        }

        session.ConsecutiveLobbyDetections = 0;
        transitionEvents.AddRange(transition.Emit);
        _logger.LogInformation(
            "State transition for {SessionId}: {From} -> {To} on {Event}",
            session.SessionId, fromState, machine.CurrentState, transition.Event ?? "condition");

        if (transition.AbortsMatch)
        {
            await PublishMatchAbortAsync(
                session, fromState, transition.Event ?? string.Empty, transition.DiscardsMatch, now, cancellationToken);
        }

        EmitTransitionEvents(session, transitionEvents, now, detectedEvents);
    }
}
