/*
 * Writes an ending SR read in the lobby onto an already stored match and queues that match for
 * cloud sync. If the match row does not exist yet, it parks the value in shared state under
 * _stateLock instead. Each call uses its own DI scope, and failures are logged rather than thrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Startup;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

public sealed partial class MatchStateManager : IStartupParticipant, IMatchStateManager, IAsyncDisposable, IMatchStateProvider
{
    /// <summary>
    /// Applies the ending SR seen in the lobby to the previous match. If that match
    /// is not persisted yet, the value is held until the match is finalized.
    /// </summary>
    private async Task ApplyEndingSrToPreviousMatchAsync(Guid matchGuid, int endingSR, float confidence, CancellationToken cancellationToken)
    {
        try
        {
            // A fresh async scope gives this background work its own repository instances, which
            // are disposed when the method exits.
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var matchRepo = scope.ServiceProvider.GetRequiredService<IMatchRepository>();
            var outboxRepo = scope.ServiceProvider.GetRequiredService<IOutboxRepository>();

            var match = await matchRepo.GetByGuidAsync(matchGuid, cancellationToken).ConfigureAwait(false);
            if (match == null)
            {
                lock (_stateLock)
                {
                    // Only one held value exists, so a newer SR for another match replaces any
                    // older one.
                    _heldEndingSr = (matchGuid, endingSR, confidence);
                }

                _logger.LogInformation(
                    "Previous match {MatchGuid} not persisted yet - holding ending SR {EndingSR} until it is finalized",
                    matchGuid, endingSR);

                // Re-reading closes the gap where finalization stored the match between the first
                // read and the hold. This call applies the SR only if the match now exists and it
                // can still take its own hold back.
                match = await matchRepo.GetByGuidAsync(matchGuid, cancellationToken).ConfigureAwait(false);
                if (match == null || !TryTakeHeldEndingSr(matchGuid, out _))
                {
                    return;
                }
            }

            // An SR that is already stored always wins, so the lobby value never overwrites it.
            if (match.EndingSR.HasValue)
            {
                _logger.LogDebug(
                    "Previous match {MatchGuid} already has EndingSR={EndingSR}, skipping update",
                    matchGuid, match.EndingSR.Value);
                return;
            }

            // The conditional write catches a concurrent setter between the check above and here;
            // false means another path set it first.
            if (!await matchRepo.SetEndingSrIfNullAsync(matchGuid, endingSR, cancellationToken).ConfigureAwait(false))
            {
                _logger.LogDebug(
                    "Previous match {MatchGuid} got an EndingSR meanwhile, skipping update",
                    matchGuid);
                return;
            }

            _logger.LogInformation(
                "Applied ending SR to previous match {MatchGuid}: {EndingSR} (from lobby, confidence: {Conf:F2})",
                matchGuid, endingSR, confidence);

            // Reloads so the outbox gets the row with the new SR, falling back to the earlier copy
            // if the reload returns null.
            var updated = await matchRepo.GetByGuidAsync(matchGuid, cancellationToken).ConfigureAwait(false) ?? match;
            await EnqueueMatchForCloudSyncAsync(updated, outboxRepo, scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply ending SR to previous match {MatchGuid}", matchGuid);
        }
    }
}
