/*
 * Wires the phase transition service up at host start: it is initialized first, then the
 * transition table of each canonical game id is fetched in turn and handed to it. A game whose
 * table comes back null is skipped with a warning while the rest still load. Stopping does
 * nothing.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;

/// <summary>
/// Starts <see cref="PhaseTransitionService"/> at host start: subscribes it to semantic events and
/// loads the transition table of every supported game. Without it no phase ever changes.
/// </summary>
public sealed class PhaseTransitionInitializer : IHostedService
{
    private readonly PhaseTransitionService _service;
    private readonly TransitionTableContentProvider _tables;
    private readonly ILogger<PhaseTransitionInitializer> _logger;

    public PhaseTransitionInitializer(
        PhaseTransitionService service,
        TransitionTableContentProvider tables,
        ILogger<PhaseTransitionInitializer> logger)
    {
        _service = service;
        _tables = tables;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _service.Initialize();

        foreach (var gameId in SupportedGames.CanonicalIds)
        {
            // Tables load one at a time. An exception from the provider is not caught here, so it
            // ends StartAsync and no later game gets its table.
            var table = await _tables.GetTransitionTableAsync(gameId, cancellationToken);
            if (table is null)
            {
                _logger.LogWarning("No transition table for {GameId}; its phase will not change", gameId);
                continue;
            }

            _service.LoadTransitionTable(gameId, table);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
