/*
 * Turns a MatchFilesSynced event into a queued cleanup outbox entry, but only when the latest
 * effective settings have delete-after-sync turned on. Nothing is received until Subscribe
 * registers the callback with the event bus, and Dispose ends delivery. Each event resolves the
 * outbox repository from its own service scope. The repository is first asked whether an active
 * cleanup entry already exists for the match, and a new entry is written only if none does. Any
 * exception is logged and not rethrown.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Handlers;

/// <summary>
/// Subscribes to MatchFilesSynced and re-evaluates the DeleteAfterSync setting at that
/// moment. If enabled and no cleanup entry already exists for the match, enqueues a cleanup
/// entry to remove local recording artifacts after confirmed sync.
/// </summary>
public sealed class MatchFilesSyncedHandler : IEventSubscriber, IDisposable
{
    /// <summary>
    /// The same value is used for the duplicate check and for the new entry's Type, so the check
    /// only finds entries written with this constant.
    /// </summary>
    private const string CleanupEntryType = "cleanup";

    private readonly IEventBus _eventBus;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfigFacade _configFacade;
    private readonly ILogger<MatchFilesSyncedHandler> _logger;
    /// <summary>
    /// Null until Subscribe runs; holds the registration that Dispose releases.
    /// </summary>
    private IDisposable? _subscription;

    public MatchFilesSyncedHandler(
        IEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        IConfigFacade configFacade,
        ILogger<MatchFilesSyncedHandler> logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _configFacade = configFacade ?? throw new ArgumentNullException(nameof(configFacade));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Subscribe()
    {
        _subscription = _eventBus.Subscribe<MatchFilesSynced>(OnMatchFilesSyncedAsync);
        _logger.LogInformation("[MatchFilesSyncedHandler] Subscribed to MatchFilesSynced event");
    }

    private async Task OnMatchFilesSyncedAsync(MatchFilesSynced e, CancellationToken ct)
    {
        try
        {
            // Re-evaluate the setting NOW — not cached at startup.
            var settingsJson = (await _configFacade.GetSnapshotAsync(ct)).EffectiveSettingsJson;
            // Case-insensitive matching lets JSON property names in any casing bind to the
            // settings model.
            var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var settings = JsonSerializer.Deserialize<VelveNoAppSettings>(settingsJson, jsonOptions);

            // A null deserialization result, such as JSON null, makes the whole expression null,
            // and "!= true" then treats it as off, so only an explicit true continues.
            if (settings?.Storage.DeleteAfterSync != true)
            {
                _logger.LogDebug(
                    "[Cleanup] Delete-after-sync is off, not enqueuing cleanup for match {MatchGuid}",
                    e.MatchGuid);
                return;
            }

            // The scope, and the repository resolved from it, is disposed when the method exits,
            // including on the early return below.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var outboxRepository = scope.ServiceProvider.GetRequiredService<IOutboxRepository>();

            // Idempotent re-enqueue guard: avoid duplicate cleanup entries if the handler fires more than once.
            if (await outboxRepository.HasActiveEntryAsync(CleanupEntryType, e.MatchGuid, ct))
            {
                _logger.LogDebug(
                    "[Cleanup] Active cleanup entry already exists for match {MatchGuid}, skipping enqueue",
                    e.MatchGuid);
                return;
            }

            // The match guid is written both into the serialized payload and as the entry's
            // correlation guid.
            await outboxRepository.EnqueueAsync(new OutboxEntry
            {
                Type = CleanupEntryType,
                PayloadJson = JsonSerializer.Serialize(new CleanupPayload(e.MatchGuid)),
                CorrelationGuid = e.MatchGuid,
            }, ct);

            _logger.LogInformation("[Cleanup] Enqueued local recording cleanup for match {MatchGuid}", e.MatchGuid);
        }
        catch (Exception ex)
        {
            // All exceptions, including cancellation through ct, stop here, so the event bus never
            // sees a failure from this handler and no entry is enqueued for that event.
            _logger.LogError(ex, "[Cleanup] Failed to enqueue cleanup for match {MatchGuid}", e.MatchGuid);
        }
    }

    public void Dispose()
    {
        // The null check lets Dispose run even if Subscribe was never called.
        _subscription?.Dispose();
        _logger.LogDebug("MatchFilesSyncedHandler disposed");
    }
}
