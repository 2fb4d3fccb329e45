using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Renews a worker's lease while its upload is still running. One renewal
/// may be in flight at a time; a call made while one is running does
/// nothing. _inFlight is guarded by _gate so a renewal cannot start after
/// StopAsync has closed the heartbeat.
/// </summary>
internal sealed class LeaseHeartbeat
{
    private readonly IOutboxRepository _outboxRepository;
    private readonly Guid _entryId;
    private readonly ILogger _logger;
    private readonly object _gate = new();

    private Task? _inFlight;
    private bool _stopped;

    /// <param name="outboxRepository">The repository the lease is held in.</param>
    /// <param name="entryId">The row being uploaded.</param>
    /// <param name="logger">Where a failed renewal is logged.</param>
    public LeaseHeartbeat(IOutboxRepository outboxRepository, Guid entryId, ILogger logger)
    {
        _outboxRepository = outboxRepository;
        _entryId = entryId;
        _logger = logger;
    }

    /// <summary>
    /// Called from the progress callback on every chunk. Fires a renewal if
    /// none is already in flight; otherwise does nothing.
    /// </summary>
    /// <param name="ct">Passed through to the renewal itself.</param>
    public void TryBeat(CancellationToken ct)
    {
        lock (_gate)
        {
            // A renewal still running is left alone, so at most one RenewLeaseAsync call is
            // outstanding per heartbeat; a completed task is replaced.
            if (_stopped || _inFlight is { IsCompleted: false })
            {
                return;
            }

            // CancellationToken.None keeps Task.Run from skipping the delegate, so a started
            // renewal always runs its catch and never faults unobserved; ct still reaches the
            // repository call.
            _inFlight = Task.Run(async () =>
            {
                try
                {
                    await _outboxRepository.RenewLeaseAsync(_entryId, ct);
                }
                catch (Exception ex)
                {
                    // Not fatal: a later renewal may still succeed.
                    _logger.LogWarning(ex, "Failed to renew lease for outbox entry {EntryId}", _entryId);
                }
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Closes the heartbeat and waits out any renewal already in flight, so
    /// nothing lands after the worker has moved on to releasing the lease.
    /// </summary>
    public async Task StopAsync()
    {
        Task? inFlight;
        lock (_gate)
        {
            // Set under the same lock TryBeat checks, so no renewal can start once the in-flight
            // task has been read below.
            _stopped = true;
            inFlight = _inFlight;
        }

        if (inFlight is not null)
        {
            // Awaited outside the lock; the delegate catches its own exceptions, so this await
            // does not throw for a failed renewal.
            await inFlight;
        }
    }
}
