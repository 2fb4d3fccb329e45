/*
 * Stops and finalizes all active recordings as the host stops, through one StopAllAsync call with
 * the shutdown reason and the host's cancellation token. Startup does nothing. The number of
 * recordings stopped, or any failure, is logged with the elapsed milliseconds.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Graceful-shutdown safety net: when the host is stopping, stop every still-active recording and
/// finalize its clip. <c>StopAsync</c> gets the host's bounded shutdown budget.
/// </summary>
public sealed class RecordingShutdownService : IHostedService
{
    private readonly IRecordingOrchestrator _recordings;
    private readonly ILogger<RecordingShutdownService> _logger;

    public RecordingShutdownService(IRecordingOrchestrator recordings, ILogger<RecordingShutdownService> logger)
    {
        _recordings = recordings ?? throw new ArgumentNullException(nameof(recordings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Started before the stop call, so both the success log and the failure log can report how
        // long stopping took.
        var sw = Stopwatch.StartNew();
        try
        {
            var count = await _recordings.StopAllAsync(StopReason.Shutdown, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Shutdown: stopped and finalized {Count} active recording(s) in {ElapsedMs} ms", count, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so a failed or cancelled stop does not throw
            // out of StopAsync.
            _logger.LogError(ex, "Shutdown: stopping the active recordings failed after {ElapsedMs} ms", sw.ElapsedMilliseconds);
        }
    }
}
