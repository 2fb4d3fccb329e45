/*
 * Handles the sync RPCs. TriggerSyncNow lifts any upload hold, syncs all pending matches,
 * publishes a SyncNowRequested event, then counts the matches still uploading. GetSyncStatus
 * reports connectivity, hold state, the queued upload count and the newest uploaded file time.
 * Each call creates its own async DI scope, so scoped services last only for that call, while the
 * connectivity service is injected once. Optional services fetched with GetService are skipped
 * when they are not registered.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Connectivity.Domain;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Host;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using Microsoft.EntityFrameworkCore;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC service for sync management - triggers manual syncs and reports status.
/// </summary>
public sealed class SyncGrpcService : SyncService.SyncServiceBase
{
    /// <summary>
    /// Used to open a new scope for each RPC, so scoped services and database contexts are never
    /// shared between calls.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IConnectivityService _connectivityService;
    private readonly ILogger<SyncGrpcService> _logger;

    public SyncGrpcService(
        IServiceScopeFactory serviceScopeFactory,
        IConnectivityService connectivityService,
        ILogger<SyncGrpcService> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _connectivityService = connectivityService;
        _logger = logger;
    }

    /// <summary>
    /// Triggers a manual sync - lets the app know to sync data with the server.
    /// Lifts any automatic upload holds first: Sync Now is an explicit user
    /// action, so it must not be refused by an interruption hold or the
    /// drain's own network caution.
    /// </summary>
    public override async Task<TriggerSyncNowResponse> TriggerSyncNow(Empty request, ServerCallContext ctx)
    {
        try
        {
            _logger.LogInformation("Manual sync triggered via gRPC");
        
            using var scope = _serviceScopeFactory.CreateAsyncScope();
            var matchSyncService = scope.ServiceProvider.GetRequiredService<IMatchSyncService>();
        
            // The pacer is optional, so holdLifted stays false when none is registered. The hold
            // is lifted before SyncAllPendingAsync so that the sync runs with the hold already
            // removed.
            var pacer = scope.ServiceProvider.GetService<IUploadPacer>();
            var holdLifted = false;
            if (pacer is not null)
            {
                holdLifted = await pacer.OverrideHoldForCurrentMatchAsync(ctx.CancellationToken);
            }

            await matchSyncService.SyncAllPendingAsync(ctx.CancellationToken);
        
            // Publish the event to notify listeners
            var eventBus = scope.ServiceProvider.GetService<IEventBus>();
            // The event is only published after SyncAllPendingAsync returns; if the sync throws,
            // nothing is published.
            if (eventBus != null)
            {
                await eventBus.PublishAsync(new SyncNowRequested(), ctx.CancellationToken);
            }

            // Stays 0 when uploads are disabled, no ISyncOwner is registered or no owner is
            // current, so the caller cannot tell these cases from an empty queue.
            var matchesUploading = 0;
            if (await UploadsEnabledAsync(scope.ServiceProvider, ctx.CancellationToken)
                && scope.ServiceProvider.GetService<ISyncOwner>() is { } syncOwner)
            {
                var owner = await syncOwner.GetCurrentAsync(ctx.CancellationToken);
                if (owner is not null)
                {
                    matchesUploading = await scope.ServiceProvider.GetRequiredService<IOutboxRepository>()
                        .CountMatchesUploadingAsync(owner.LocalUserId, ctx.CancellationToken);
                }
            }

            _logger.LogInformation(
                "Manual sync completed successfully (hold lifted: {HoldLifted}, matches uploading: {Matches})",
                holdLifted,
                matchesUploading);
            return new TriggerSyncNowResponse
            {
                Success = true,
                Message = "Sync completed successfully",
                HoldLifted = holdLifted,
                MatchesUploading = matchesUploading,
            };
        }
        catch (Exception ex)
        {
            // Every failure here, including cancellation, is returned as Success=false with the
            // exception message rather than as a gRPC error status.
            _logger.LogError(ex, "Failed to trigger manual sync");
            return new TriggerSyncNowResponse
            {
                Success = false,
                Message = $"Sync failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns false only when the snapshot parses and Network.SyncEnabled is explicitly false. A
    /// missing config service, null settings or Network, or an unreadable snapshot all count as
    /// enabled. For example, {"network":{"syncEnabled":false}} gives false and {} gives true.
    /// </summary>
    private async Task<bool> UploadsEnabledAsync(IServiceProvider services, CancellationToken ct)
    {
        var config = services.GetService<IConfigFacade>();
        if (config is null)
        {
            return true;
        }

        try
        {
            var snapshot = await config.GetSnapshotAsync(ct);
            // PropertyNameCaseInsensitive lets camelCase JSON keys bind to the PascalCase settings
            // properties.
            var settings = System.Text.Json.JsonSerializer.Deserialize<VelveNoAppSettings>(
                snapshot.EffectiveSettingsJson,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Comparing with != false turns a null from either missing level into true.
            return settings?.Network?.SyncEnabled != false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above and propagates; other read errors fall
            // back to counting uploads as on.
            _logger.LogWarning(ex, "Could not read the Network settings for Sync Now; counting uploads as on");
            return true;
        }
    }

    /// <summary>
    /// Gets the current sync status including online state, pending counts and hold state.
    /// </summary>
    public override async Task<SyncStatusResponse> GetSyncStatus(Empty request, ServerCallContext ctx)
    {
        try
        {
            using var scope = _serviceScopeFactory.CreateAsyncScope();
            var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
            var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<LocalDbContext>>();
            var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, gate, ctx.CancellationToken);
            await using var db = await dbFactory.CreateDbContextAsync(ctx.CancellationToken);

            var localUserId = reader!.LocalUserId;
            // When the reader has a LocalUserId, the user is looked up by primary key; otherwise
            // the lookup uses UserGuid.
            var user = localUserId is { } id
                ? await db.Users.FirstOrDefaultAsync(u => u.Id == id, ctx.CancellationToken)
                : await db.Users.FirstOrDefaultAsync(u => u.UserGuid == reader.UserGuid, ctx.CancellationToken);

            var pacer = scope.ServiceProvider.GetService<IUploadPacer>();
            // IsOnline is true only for the Online state, and UploadsHeld is false when no pacer
            // is registered.
            var response = new SyncStatusResponse
            {
                IsOnline = _connectivityService.CurrentState == Features.Connectivity.Domain.ConnectivityState.Online,
                UploadsHeld = pacer?.Current.IsHeld ?? false,
            };

            // When no user row matches, PendingUploads keeps its default and LastSyncAtUtc stays
            // unset.
            if (user != null)
            {
                response.PendingUploads = await scope.ServiceProvider.GetRequiredService<IOutboxRepository>()
                    .CountQueuedAsync(user.Id, ctx.CancellationToken);

                // Takes the newest UpdatedAtUtc among this user's uploaded files, joining files to
                // matches by MatchGuid. Casting to DateTime? makes MaxAsync return null for an
                // empty set instead of throwing.
                var lastSync = await (
                        from f in db.MatchFiles.AsNoTracking()
                        join m in db.Matches.AsNoTracking() on f.MatchGuid equals m.MatchGuid
                        where m.LocalUserId == user.Id && f.IsUploaded
                        select (DateTime?)f.UpdatedAtUtc)
                    .MaxAsync(ctx.CancellationToken);

                if (lastSync.HasValue)
                {
                    // The stored value is marked as UTC so that the round-trip "O" format ends in
                    // Z rather than carrying no offset.
                    response.LastSyncAtUtc = DateTime.SpecifyKind(lastSync.Value, DateTimeKind.Utc).ToString("O");
                }
            }

            // Downloads are not counted here and are always reported as zero.
            response.PendingDownloads = 0;

            _logger.LogDebug("Sync status: online={Online}, pending uploads={Pending}",
                response.IsOnline, response.PendingUploads);

            return response;
        }
        catch (Grpc.Core.RpcException)
        {
            // An existing RpcException is rethrown unchanged so its status code is not replaced by
            // Internal.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get sync status");
            throw new Grpc.Core.RpcException(
                new Grpc.Core.Status(Grpc.Core.StatusCode.Internal, $"Failed to retrieve sync status: {ex.Message}"));
        }
    }
}
