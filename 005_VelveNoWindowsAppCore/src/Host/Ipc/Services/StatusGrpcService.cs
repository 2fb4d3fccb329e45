/*
 * Reports agent status over gRPC, both as single snapshots and as a server stream, and forwards
 * version-status updates to the update orchestrator. The constructor subscribes to agent-gate,
 * database-gate and entitlements events. Each event builds a fresh AgentStatus and publishes it
 * through one StreamFanout shared by all streaming calls. Each StreamStatus call takes its own
 * subscription, writes the current status, then relays published snapshots until its token is
 * cancelled, a write fails or the reader ends. Dispose removes the same handlers and completes the
 * fan-out.
 */
using System.Threading.Channels;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Updates.Application;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Data;
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

public sealed class StatusGrpcService : StatusService.StatusServiceBase, IDisposable
{
    private readonly IAgentGate _gate;
    private readonly IDatabaseGate _databaseGate;
    private readonly IEntitlementsProvider _entitlements;
    private readonly ILogger<StatusGrpcService> _logger;
    private readonly UpdateOrchestrator _updates;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime? _lifetime;

    /// <summary>
    /// Shared fan-out for the StreamStatus subscribers; completed on Dispose.
    /// </summary>
    private readonly StreamFanout<AgentStatus> _streams = new(64);

    public StatusGrpcService(
        IAgentGate gate,
        IDatabaseGate databaseGate,
        IEntitlementsProvider entitlements,
        UpdateOrchestrator updates,
        ILogger<StatusGrpcService> logger,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime? lifetime = null)
    {
        _lifetime = lifetime;
        _gate = gate;
        _databaseGate = databaseGate;
        _entitlements = entitlements;
        _updates = updates;
        _logger = logger;

        // Hook into state changes
        _gate.StateChanged += OnGateStateChanged;
        _databaseGate.StateChanged += OnDatabaseGateStateChanged;
        _entitlements.Updated += OnEntitlementsUpdated;

        // Hook into entitlements source changes if available
        if (_entitlements is IEntitlementsSourceAccessor sourceAccessor)
        {
            // Source-change events are hooked only when the provider implements the accessor;
            // Dispose repeats the same type check so unsubscribing matches subscribing.
            sourceAccessor.SourceChanged += OnEntitlementsSourceChanged;
        }
    }

    public override Task<AgentStatus> GetStatus(Empty request, ServerCallContext context)
    {
        return Task.FromResult(BuildStatus());
    }

    public override async Task StreamStatus(Empty request, IServerStreamWriter<AgentStatus> responseStream, ServerCallContext context)
    {
        // The subscription is taken before the initial write, so a status published while that
        // write is in progress is queued rather than lost.
        var (reader, subscription) = _streams.Subscribe();
        using (subscription)
        {
            // Stream current status immediately
            await responseStream.WriteAsync(BuildStatus());

            // The read token is linked to the call context and, when provided, the host lifetime.
            using var linked = GrpcStreamLifetime.Link(context, _lifetime);
            try
            {
                await foreach (var status in reader.ReadAllAsync(linked.Token).ConfigureAwait(false))
                {
                    // A failed write ends the stream.
                    try
                    {
                        await responseStream.WriteAsync(status);
                    }
                    catch
                    {
                        // The client is treated as gone. Leaving the loop disposes the
                        // subscription through the enclosing using block.
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal end of stream
            }
        }
    }

    /// <summary>
    /// Receives file-level version-status updates from Electron and forwards
    /// them to the UpdateOrchestrator.
    /// </summary>
    public override Task<Empty> UpdateVersionStatus(VersionStatusUpdate request, ServerCallContext context)
    {
        var isLatest = request.IsLatest;
        var currentVersion = request.CurrentVersion ?? string.Empty;
        // A blank or whitespace-only required version is passed on as null, and logged as
        // "(none)".
        var requiredVersion = string.IsNullOrWhiteSpace(request.RequiredVersion)
            ? null
            : request.RequiredVersion;

        _logger.LogInformation(
            "Received UpdateVersionStatus from Electron: IsLatest={IsLatest}, Current={Current}, Required={Required}",
            isLatest, currentVersion, requiredVersion ?? "(none)");

        _updates.HandleVersionStatusUpdate(isLatest, currentVersion, requiredVersion);

        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// All four handlers ignore their event arguments and rebuild the whole status, so every
    /// subscriber always receives a complete snapshot.
    /// </summary>
    private void OnGateStateChanged(bool _unused)
    {
        PublishStatusSnapshot();
    }

    private void OnDatabaseGateStateChanged()
    {
        PublishStatusSnapshot();
    }

    private void OnEntitlementsUpdated(VelveNo.Policies.EntitlementCaps _)
    {
        PublishStatusSnapshot();
    }

    private void OnEntitlementsSourceChanged(EntitlementsSource _)
    {
        PublishStatusSnapshot();
    }

    private void PublishStatusSnapshot()
    {
        // Building a snapshot is skipped when no stream is subscribed.
        if (!_streams.HasStreams)
        {
            return;
        }

        _streams.Publish(BuildStatus());
    }

    private AgentStatus BuildStatus()
    {
        var dbSnap = _databaseGate.Snapshot;
        // OccurredAt is stamped in UTC at build time. The entitlement expiry is sent as null when
        // the gate has none.
        return new AgentStatus
        {
            CoreEnabled = _gate.IsOpen,
            UpdateOk = _gate.UpdateOk,
            AgentVersion = AgentBuildVersion.Current,
            RequiredVersion = _gate.RequiredVersion ?? "",
            AuthOk = _gate.AuthOk,
            EntitlementsOk = _gate.EntitlementsOk,
            EntitlementsExpiresAt = _gate.EntitlementsExpiresAt is { } expiry
                ? Timestamp.FromDateTimeOffset(expiry)
                : null,
            DbState = MapDbState(dbSnap),
            DbDetail = dbSnap.Detail ?? "",
            OccurredAt = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            EntitlementsSource = ResolveEntitlementsSource(),
        };
    }

    private EntitlementsSource ResolveEntitlementsSource()
    {
        if (_entitlements is IEntitlementsSourceAccessor accessor)
        {
            return accessor.CurrentSource;
        }

        // Fallback if service doesn't implement the accessor
        return EntitlementsSource.Unspecified;
    }

    /// <summary>
    /// Failed states are split by failure category. An unknown category, or an unknown state, maps
    /// to Unspecified.
    /// </summary>
    private static DbState MapDbState(DatabaseGateSnapshot snapshot)
    {
        return snapshot.State switch
        {
            DatabaseGateState.Ready => DbState.Ready,
            DatabaseGateState.Migrating => DbState.Migrating,
            DatabaseGateState.Failed => snapshot.FailureCategory switch
            {
                DbFailureCategory.Transient => DbState.FailedTransient,
                DbFailureCategory.Corrupt => DbState.FailedCorrupt,
                DbFailureCategory.SchemaFromFuture => DbState.FailedSchemaFromFuture,
                DbFailureCategory.MigrationFailed => DbState.FailedMigration,
                _ => DbState.Unspecified
            },
            _ => DbState.Unspecified
        };
    }

    /// <summary>
    /// Handlers are removed before the fan-out is completed, so no event publishes into it after
    /// completion.
    /// </summary>
    public void Dispose()
    {
        _gate.StateChanged -= OnGateStateChanged;
        _databaseGate.StateChanged -= OnDatabaseGateStateChanged;
        _entitlements.Updated -= OnEntitlementsUpdated;

        if (_entitlements is IEntitlementsSourceAccessor accessor)
        {
            accessor.SourceChanged -= OnEntitlementsSourceChanged;
        }

        _streams.Complete();
    }
}
