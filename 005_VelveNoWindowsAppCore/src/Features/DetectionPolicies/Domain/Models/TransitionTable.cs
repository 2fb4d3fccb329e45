using System.Globalization;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// A game's phase transitions: which semantic event moves a session from one game phase to the
/// next, with conditions on the event and debounce settings per transition
/// (key "{from}_to_{to}", lower case).
/// </summary>
public sealed class TransitionTable
{
    public string Version { get; set; } = "1.0.0";

    public string GameId { get; set; } = string.Empty;

    public List<PhaseTransition> Transitions { get; set; } = [];

    public Dictionary<string, TransitionDebounce> DebounceSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The target phase of the highest-priority transition from <paramref name="from"/> on
    /// <paramref name="eventId"/> (event ids compare without case); the first listed wins a tie.
    /// </summary>
    public bool TryGetTransition(GamePhase from, string eventId, out GamePhase to)
    {
        var transition = Find(from, eventId);
        to = transition?.ToPhase ?? from;
        return transition is not null;
    }

    /// <summary>
    /// Whether the event satisfies every condition of the transition <see cref="TryGetTransition"/>
    /// picks. A condition is a data key whose value must equal the given one (without case; "*"
    /// only needs the key present), or "min_score" against the event's score. No transition, no match.
    /// </summary>
    public bool ConditionsMet(GamePhase from, string eventId, float score, IReadOnlyDictionary<string, string> data)
    {
        var transition = Find(from, eventId);
        if (transition is null)
        {
            return false;
        }

        foreach (var (key, expected) in transition.Conditions)
        {
            if (string.Equals(key, "min_score", StringComparison.OrdinalIgnoreCase))
            {
                if (!float.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out var min) || score < min)
                {
                    return false;
                }

                continue;
            }

            if (!data.TryGetValue(key, out var actual) || string.IsNullOrEmpty(actual))
            {
                return false;
            }

            if (expected != "*" && !string.Equals(actual.Trim(), expected, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private PhaseTransition? Find(GamePhase from, string eventId)
    {
        PhaseTransition? best = null;
        foreach (var transition in Transitions)
        {
            if (transition.FromPhase == from
                && string.Equals(transition.EventId, eventId, StringComparison.OrdinalIgnoreCase)
                && (best is null || transition.Priority > best.Priority))
            {
                best = transition;
            }
        }

        return best;
    }
}

public sealed class PhaseTransition
{
    public GamePhase FromPhase { get; set; }

    public string EventId { get; set; } = string.Empty;

    public GamePhase ToPhase { get; set; }

    public Dictionary<string, string> Conditions { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public int Priority { get; set; }
}

public sealed class TransitionDebounce
{
    public string TransitionKey { get; set; } = string.Empty;

    public TimeSpan CooldownPeriod { get; set; }

    public bool RequireConsistentEvents { get; set; }

    public int ConsistentEventCount { get; set; }
}
