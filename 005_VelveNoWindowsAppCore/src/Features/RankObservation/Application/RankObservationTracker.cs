/*
 * Decides per game whether an SR reading is confirmed and due for posting. Each game keeps its
 * last SR, a run count of identical reads and its last post time. ShouldPost updates the run and
 * checks the throttle without recording a post, which MarkPosted does separately. All state access
 * is serialized by one lock.
 */
namespace VelveNo.WindowsApp.Core.Features.RankObservation.Application;






public sealed class RankObservationTracker
{
private readonly int _confirmationReads;
private readonly TimeSpan _minPostInterval;
private readonly object _lock = new();
/// <summary>
/// Game ids match case-insensitively, so differently cased ids share one state.
/// </summary>
private readonly Dictionary<string, GameState> _states = new(StringComparer.OrdinalIgnoreCase);

public RankObservationTracker(int confirmationReads, TimeSpan minPostInterval)
{
if (confirmationReads < 1)
{
throw new ArgumentOutOfRangeException(
nameof(confirmationReads),
confirmationReads,
"ConfirmationReads must be at least 1.");
}

_confirmationReads = confirmationReads;
_minPostInterval = minPostInterval;
}





public bool ShouldPost(string gameId, int sr, DateTimeOffset nowUtc)
{
if (string.IsNullOrWhiteSpace(gameId))
{
throw new ArgumentException("gameId is required.", nameof(gameId));
}

lock (_lock)
{
if (!_states.TryGetValue(gameId, out var state))
{
state = new GameState();
_states[gameId] = state;
}

if (state.HasLastSr && state.LastSr == sr)
{
state.ConsecutiveCount++;
}
else
{
state.LastSr = sr;
state.HasLastSr = true;
state.ConsecutiveCount = 1;
}

if (state.ConsecutiveCount < _confirmationReads)
{
return false;
}

// Example: with a two-hour interval, a confirmed read 90 minutes after MarkPosted returns false;
// after two hours, or after OpenThrottleWindow, it returns true.
if (state.LastPostedUtc is not null
&& nowUtc - state.LastPostedUtc.Value < _minPostInterval)
{
return false;
}

return true;
}
}




public void OpenThrottleWindow()
{
lock (_lock)
{
foreach (var state in _states.Values)
{
state.LastPostedUtc = null;
}
}
}




public void MarkPosted(string gameId, DateTimeOffset nowUtc)
{
if (string.IsNullOrWhiteSpace(gameId))
{
throw new ArgumentException("gameId is required.", nameof(gameId));
}

lock (_lock)
{
if (!_states.TryGetValue(gameId, out var state))
{
state = new GameState();
_states[gameId] = state;
}

state.LastPostedUtc = nowUtc;
}
}

private sealed class GameState
{
public int LastSr;
public bool HasLastSr;
public int ConsecutiveCount;
public DateTimeOffset? LastPostedUtc;
}
}
