/*
 * Starts outbox sync planning when a MatchFinalized event arrives. Subscribe must run first to
 * register the callback, and Dispose removes it. For each event, a sync planner is resolved from a
 * fresh service scope. Match sync planning runs first, then file upload planning for the finalized
 * match, and a failure in either is logged and swallowed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Handlers;

/// <summary>
/// Subscribes to MatchFinalized and drives outbox planning as a best-effort trigger.
/// </summary>
public sealed class MatchFinalizedHandler : IEventSubscriber, IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MatchFinalizedHandler> _logger;
    /// <summary>
    /// Null until Subscribe runs; Dispose releases it to stop delivery.
    /// </summary>
    private IDisposable? _subscription;

    public MatchFinalizedHandler(
        IEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        ILogger<MatchFinalizedHandler> logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Subscribe()
    {
        _subscription = _eventBus.Subscribe<MatchFinalized>(OnMatchFinalizedAsync);
        _logger.LogInformation("[MatchFinalizedHandler] Subscribed to MatchFinalized event");
    }

    private async Task OnMatchFinalizedAsync(MatchFinalized e, CancellationToken ct)
    {
        _logger.LogInformation(
            "[Sync] Match finalized {MatchId}, triggering sync planning", e.MatchId);

        try
        {
            // A scope per event ties the planner's lifetime to this single call.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var syncPlanner = scope.ServiceProvider.GetRequiredService<ISyncPlanner>();
            // Takes no match id, so it is not limited to the finalized match; if it throws, the
            // upload planning below is skipped.
            await syncPlanner.PlanMatchSyncAsync(ct);
            // Runs only after the previous step completes, and receives the raw value unwrapped
            // from MatchId.
            await syncPlanner.PlanFileUploadsAsync(e.MatchId.Value, ct);
            _logger.LogInformation(
                "[Sync] Sync planning completed for match {MatchId}",
                e.MatchId);
        }
        catch (Exception ex)
        {
            // Errors from either planning step, including cancellation, end up here and are not
            // rethrown to the event bus.
            _logger.LogError(ex,
                "[Sync] Sync planning failed for match {MatchId}",
                e.MatchId);
        }
    }

    public void Dispose()
    {
        // Safe to call without a prior Subscribe, since the null check skips the release.
        _subscription?.Dispose();
        _logger.LogDebug("MatchFinalizedHandler disposed");
    }
}
