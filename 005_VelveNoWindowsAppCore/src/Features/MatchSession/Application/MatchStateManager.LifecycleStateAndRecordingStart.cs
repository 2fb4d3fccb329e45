using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// MatchStateManager | owns the match lifecycle through 3 states: Pending → Started → Ending
///
/// Lifecycle (3-state):
/// - Pending: initial state before match begins.
/// - Started: recording started, active match in progress.
/// - Ending: transitional state while the match is being closed.
/// </summary>
public sealed partial class MatchStateManager : IStartupParticipant, IAsyncDisposable, IMatchStateManager, IMatchStateProvider
{
    public enum MatchLifecycleState
    {
        Pending,
        Started,
        Ending
    }

    private async Task HandleRecordingStarted(RecordingStartedEvent e, CancellationToken ct)
    {
        // Check triggeredBy metadata.
        // Auto-trigger → NOT user confirmation.
        var trigger = e.Meta != null && e.Meta.TryGetValue("triggeredBy", out var value) ? value : null;
        // Only an explicit non-"auto" trigger counts as user-started; a missing Meta, a missing
        // key or "auto" in any casing all yield false.
        var isUserStarted = trigger != null && !string.Equals(trigger, "auto", StringComparison.OrdinalIgnoreCase);
        lock (_stateLock)
        {
            // A recording event for a different match, or arriving when no match is current, is
            // ignored and never triggers the discard check.
            if (_currentMatch?.MatchId != e.MatchId)
            {
                return;
            }

            // UserStarted is sticky: once true it stays true even if a later start event is
            // auto-triggered.
            _currentMatch = _currentMatch with
            {
                RecordingStarted = true,
                UserStarted = _currentMatch.UserStarted || isUserStarted
            };
        }

        // Runs outside the lock, after the state update, so the discard check sees
        // RecordingStarted already set.
        await DiscardIfGroundWarAsync(ct).ConfigureAwait(false);
    }
}
