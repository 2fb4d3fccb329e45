using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.GameSession.Application;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RecordingStatus = VelveNo.WindowsApp.Core.Host.Ipc.Contracts.RecordingStatus;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC service implementation for recording management.
/// Provides unary methods (StartManualRecording, StopRecording, GetRecordingStatus)
/// and a server-streaming method (StreamRecordingStatus) for real-time status updates.
/// </summary>
public sealed class RecordingGrpcService : RecordingService.RecordingServiceBase, IDisposable
{
    private readonly ILogger<RecordingGrpcService> _logger;
    private readonly IRecordingOrchestrator _orchestrator;
    private readonly IGameSessionQuery _sessionQuery;
    private readonly SessionDetectionCoordinator _sessionCoordinator;
    private readonly IAutoRecordGate _autoRecordGate;
    private readonly IMatchSessionOrchestrator _matchSessionOrchestrator;
    private readonly IHostApplicationLifetime? _lifetime;
    private readonly IDisposable? _recordingStartedSub;
    private readonly IDisposable? _recordingStoppedSub;
    private readonly IDisposable? _recordingFailedSub;

    /// <summary>
    /// streamId -> bounded latest-only channel. Broadcasting a status writes it to every open
    /// RecordingStatus stream. Entries are removed when the stream ends
    /// (client disconnect / server stop).
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Channel<RecordingStatus>> _streams = new();

    public RecordingGrpcService(
        ILogger<RecordingGrpcService> logger,
        IRecordingOrchestrator orchestrator,
        IGameSessionQuery sessionQuery,
        SessionDetectionCoordinator sessionCoordinator,
        IAutoRecordGate autoRecordGate,
        IEventBus eventBus,
        IMatchSessionOrchestrator matchSessionOrchestrator,
        IHostApplicationLifetime? lifetime = null)
    {
        _lifetime = lifetime;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _sessionQuery = sessionQuery ?? throw new ArgumentNullException(nameof(sessionQuery));
        _sessionCoordinator = sessionCoordinator ?? throw new ArgumentNullException(nameof(sessionCoordinator));
        _autoRecordGate = autoRecordGate ?? throw new ArgumentNullException(nameof(autoRecordGate));
        _matchSessionOrchestrator = matchSessionOrchestrator ?? throw new ArgumentNullException(nameof(matchSessionOrchestrator));
        if (eventBus == null) throw new ArgumentNullException(nameof(eventBus));
        _recordingStartedSub = eventBus.Subscribe<RecordingStartedEvent>(OnRecordingStartedAsync);
        _recordingStoppedSub = eventBus.Subscribe<RecordingStoppedEvent>(OnRecordingStoppedAsync);
        _recordingFailedSub = eventBus.Subscribe<RecordingFailedEvent>(OnRecordingFailedAsync);
    }

    /// <summary>
    /// Unary: start a manual recording. Resolves the current context from sessions
    /// and calls the orchestrator to start recording.
    /// </summary>
    public override async Task<RecordingResponse> StartManualRecording(
        StartManualRecordingRequest request,
        ServerCallContext context)
    {
        _logger.LogInformation("StartManualRecording requested (forceNewSession={Force})", request.ForceNewSession);

        try
        {
            // Resolve the current game session; without one, report a clear
            // "no active session" response instead of silently doing nothing.
            var sessionContext = await _sessionQuery.GetCurrentContextAsync(context.CancellationToken);
            if (sessionContext == null)
            {
                _logger.LogWarning("StartManualRecording: no active game session");
                return new RecordingResponse
                {
                    Accepted = false,
                    Reason = "No active game session (is the game running with its window focused at least once, and AutoRecord enabled so a session starts?)"
                };
            }

            // If a recording is already active for this session, report already_recording.
            if (_orchestrator.TryGetActiveRecording(sessionContext.SessionId, out var existingRecordingId))
            {
                _logger.LogInformation("StartManualRecording: recording {RecordingId} already active for session {SessionId}",
                    existingRecordingId, sessionContext.SessionId);
                return new RecordingResponse
                {
                    Accepted = false,
                    Reason = "Already recording",
                    RecordingId = existingRecordingId.Value.ToString()
                };
            }

            // Delegate the start to the match session orchestrator.
            var recordingId = await _matchSessionOrchestrator.StartManualAsync(context.CancellationToken);
            // A null id here means the start did not happen, although a session existed when it
            // was checked above.
            if (recordingId == null)
            {
                return new RecordingResponse { Accepted = false, Reason = "Recording did not start (no session context at start time)" };
            }

            _logger.LogInformation("Manual recording {RecordingId} started for session {SessionId} ({Game})",
                recordingId, sessionContext.SessionId, sessionContext.GameName);

            return new RecordingResponse
            {
                Accepted = true,
                Reason = "ok",
                RecordingId = recordingId.Value.Value.ToString()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start manual recording");
            return new RecordingResponse
            {
                Accepted = false,
                Reason = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Unary: stop recording via the orchestrator and reset the game phase to InLobby.
    /// </summary>
    public override async Task<RecordingResponse> StopRecording(
        StopRecordingRequest request,
        ServerCallContext context)
    {
        _logger.LogInformation("StopRecording requested (discard={Discard})", request.Discard);

        try
        {
            var sessionContext = await _sessionQuery.GetCurrentContextAsync(context.CancellationToken);
            if (sessionContext == null)
            {
                _logger.LogWarning("No active session found when trying to stop recording");
                return new RecordingResponse { Accepted = false, Reason = "No active session" };
            }

            // Find the active recording for this session
            if (!_orchestrator.TryGetActiveRecording(sessionContext.SessionId, out var recordingId))
            {
                // Not recording — maybe a pending recording start is still cancellable
                if (_matchSessionOrchestrator.CancelPendingStart("the user stopped the recording"))
                {
                    return new RecordingResponse { Accepted = true, Reason = "Recording start cancelled" };
                }

                _logger.LogWarning("No active recording found for session {SessionId}", sessionContext.SessionId);
                return new RecordingResponse { Accepted = false, Reason = "No active recording" };
            }

            // Determine stop reason and drain timeout:
            // - discard == false: Normal stop, default drain timeout
            // - discard == true: drain within 2s
            var stopReason = request.Discard ? StopReason.UserCancelledAndDiscard : StopReason.Normal;
            // A discard stop gets a 2 s drain window; passing null leaves the timeout to the
            // orchestrator's default.
            var drainTimeout = request.Discard
                ? TimeSpan.FromSeconds(2)
                : (TimeSpan?)null; // null = default 10s

            _logger.LogInformation("Stopping recording {RecordingId} with reason {Reason}, drainTimeout {Timeout}s",
                recordingId, stopReason, drainTimeout?.TotalSeconds ?? 10);

            // Stop the recording orchestrator
            await _orchestrator.StopRecordingAsync(
                recordingId,
                stopReason,
                drainTimeout,
                context.CancellationToken);

            // Reset gamestate to InLobby so the app does not believe a match is still running.
            try
            {
                // sent is false when the phase was already InLobby, so repeated stops do not
                // publish duplicate phase changes.
                var (version, sent) = await _sessionCoordinator.SetPhaseAsync(
                    sessionContext.SessionId, GamePhase.InLobby, reason: "User manually stopped recording");
                if (sent)
                {
                    _logger.LogInformation("Phase reset to InLobby (v{Version}) for session {SessionId} after manual stop", version, sessionContext.SessionId);
                }
                else
                {
                    _logger.LogDebug("Phase already InLobby for session {SessionId} after manual stop", sessionContext.SessionId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to reset phase to InLobby for session {SessionId} after manual stop", sessionContext.SessionId);
            }

            return new RecordingResponse
            {
                Accepted = true,
                Reason = "ok",
                RecordingId = recordingId.Value.ToString()
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop recording");
            return new RecordingResponse
            {
                Accepted = false,
                Reason = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Unary: get current recording status snapshot.
    /// </summary>
    public override async Task<RecordingStatus> GetRecordingStatus(
        Google.Protobuf.WellKnownTypes.Empty request,
        ServerCallContext context)
    {
        try
        {
            var sessionContext = await _sessionQuery.GetCurrentContextAsync(context.CancellationToken);
            if (sessionContext == null)
            {
                return BuildProtoStatus(false, _autoRecordGate.IsAutoRecordEnabled);
            }

            if (!_orchestrator.TryGetActiveRecording(sessionContext.SessionId, out var recordingId))
            {
                return BuildProtoStatus(false, _autoRecordGate.IsAutoRecordEnabled, sessionId: sessionContext.SessionId.Value.ToString());
            }

            var status = _orchestrator.GetStatus(recordingId);
            if (status is null)
            {
                return BuildProtoStatus(false, _autoRecordGate.IsAutoRecordEnabled, sessionId: sessionContext.SessionId.Value.ToString());
            }

            return BuildProtoStatus(
                isRecording: true,
                autoRecordEnabled: _autoRecordGate.IsAutoRecordEnabled,
                sessionId: status.SessionId.Value.ToString(),
                recordingId: status.RecordingId.Value.ToString(),
                startedAt: DateTimeOffset.UtcNow - status.WallElapsed,
                elapsedSeconds: (uint)status.ActiveElapsed.TotalSeconds,
                status, // pass full orchestrator status for capture metrics
                triggeredBy: MapStartModeToTriggeredBy(sessionContext.Mode)); // 'auto' or 'manual' from session mode
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get recording status");
            return BuildProtoStatus(false, _autoRecordGate.IsAutoRecordEnabled);
        }
    }

    /// <summary>
    /// Server-streaming: publish recording status continuously while connected.
    /// Emits an initial snapshot, then forwards broadcast updates.
    /// </summary>
    public override async Task StreamRecordingStatus(
        Google.Protobuf.WellKnownTypes.Empty request,
        IServerStreamWriter<RecordingStatus> responseStream,
        ServerCallContext context)
    {
        var streamId = Guid.NewGuid();
        // Capacity 64 with DropOldest means a slow reader never blocks Broadcast: the 65th queued
        // snapshot evicts the oldest, so a lagging client skips stale states but still ends on the
        // newest. SingleReader holds because only this method reads the channel; SingleWriter is
        // false because event handlers on any thread call Broadcast.
        var channel = Channel.CreateBounded<RecordingStatus>(new BoundedChannelOptions(64)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropOldest // latest-only: drop the oldest snapshot
        });
        // The channel is registered before the initial snapshot is taken, so an event raised while
        // the snapshot is built is queued and delivered after it. Registering later would let that
        // update fall into the gap and the client would keep the older snapshot state.
        _streams[streamId] = channel;

        // The stream ends when the calling client disconnects or the host is stopping.
        using var cts = GrpcStreamLifetime.Link(context, _lifetime);

        try
        {
            // Initial snapshot so clients have state immediately
            var initialStatus = await GetRecordingStatus(request, context);
            await responseStream.WriteAsync(initialStatus);

            // Stream channel updates to the response stream
            await foreach (var status in channel.Reader.ReadAllAsync(cts.Token))
            {
                await responseStream.WriteAsync(status);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when client disconnects or host shuts down
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Recording status stream ended with error");
        }
        finally
        {
            // The entry must be removed on every exit path; otherwise Broadcast keeps writing into
            // a channel nobody reads and the dictionary grows with each reconnect.
            _streams.TryRemove(streamId, out _);
        }
    }

    /// <summary>
    /// Broadcast a status update to all active RecordingStatus streams.
    /// </summary>
    private void Broadcast(RecordingStatus status)
    {
        // Enumerating a ConcurrentDictionary does not throw when streams are added or removed
        // concurrently, so a stream opening or closing mid-broadcast may or may not receive this
        // update.
        foreach (var (_, channel) in _streams)
        {
            // Latest-only: the bounded channel drops the oldest queued snapshot when full.
            channel.Writer.TryWrite(status);
        }
    }

    /// <summary>DIAGNOSTICS ONLY (never production logic): number of open RecordingStatus streams.</summary>
    internal int OpenStreamCountForTests => _streams.Count;

    /// <summary>
    /// Recording started event handler - broadcast to streams.
    /// </summary>
    private Task OnRecordingStartedAsync(RecordingStartedEvent evt, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Recording started event received for session {SessionId}, recording {RecordingId}",
            evt.SessionId, evt.RecordingId);

        // Extract triggeredBy from event meta (auto or manual)
        var triggeredBy = ExtractTriggeredBy(evt.Meta);

        var status = BuildProtoStatus(
            isRecording: true,
            autoRecordEnabled: _autoRecordGate.IsAutoRecordEnabled,
            sessionId: evt.SessionId.Value.ToString(),
            recordingId: evt.RecordingId.Value.ToString(),
            startedAt: evt.Timestamp,
            elapsedSeconds: 0,
            orchestratorStatus: null,
            triggeredBy: triggeredBy);

        Broadcast(status);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Recording stopped event handler - broadcast to streams.
    /// </summary>
    private Task OnRecordingStoppedAsync(RecordingStoppedEvent evt, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Recording stopped event received for session {SessionId}, recording {RecordingId}",
            evt.SessionId, evt.RecordingId);

        // If a DIFFERENT recording is active for this session, the stopped event belongs to
        // an already-replaced recording and must not clobber the active status.
        if (_orchestrator.TryGetActiveRecording(evt.SessionId, out var activeId) && activeId != evt.RecordingId)
        {
            _logger.LogDebug("Recording {RecordingId} finalized while {Active} records - status unchanged",
                evt.RecordingId, activeId);
            return Task.CompletedTask;
        }

        var status = BuildProtoStatus(
            isRecording: false,
            autoRecordEnabled: _autoRecordGate.IsAutoRecordEnabled,
            sessionId: evt.SessionId.Value.ToString(),
            recordingId: evt.RecordingId.Value.ToString(),
            startedAt: null,
            elapsedSeconds: 0,
            orchestratorStatus: null,
            triggeredBy: null);

        Broadcast(status);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Recording failed event handler - broadcast failed state.
    /// </summary>
    private Task OnRecordingFailedAsync(RecordingFailedEvent evt, CancellationToken cancellationToken)
    {
        _logger.LogWarning("Recording failed event received for session {SessionId}: {Reason}",
            evt.SessionId, evt.Reason);

        // Only the session id is set, so clients receive an empty recording id and no start time
        // for a failure.
        var status = BuildProtoStatus(
            isRecording: false,
            autoRecordEnabled: _autoRecordGate.IsAutoRecordEnabled,
            sessionId: evt.SessionId.Value.ToString());

        Broadcast(status);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Build a RecordingStatus protobuf message.
    /// </summary>
    internal static RecordingStatus BuildProtoStatus(
        bool isRecording,
        bool autoRecordEnabled,
        string? sessionId = null,
        string? recordingId = null,
        DateTimeOffset? startedAt = null,
        uint elapsedSeconds = 0,
        VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports.RecordingStatus? orchestratorStatus = null,
        string? triggeredBy = null)
    {
        var status = new RecordingStatus
        {
            IsRecording = isRecording,
            SessionId = sessionId ?? string.Empty,
            RecordingId = recordingId ?? string.Empty,
            ElapsedSeconds = elapsedSeconds,
            AutoRecordEnabled = autoRecordEnabled,
            TriggeredBy = triggeredBy ?? string.Empty
        };

        // StartedAt is left unset when no start time is given, so clients can tell "not recording"
        // from a real timestamp.
        if (startedAt.HasValue)
        {
            status.StartedAt = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(startedAt.Value);
        }

        // If orchestrator status is provided, populate capture metrics
        if (orchestratorStatus is not null)
        {
            // Metrics are copied only when an orchestrator status is passed; event-driven updates
            // leave them at zero.
            status.FramesCaptured = (ulong)orchestratorStatus.FramesCaptured;
            status.FramesDropped = (ulong)orchestratorStatus.FramesDropped;
            status.CurrentFps = orchestratorStatus.CurrentFps;
            status.BufferedFrames = orchestratorStatus.BufferedFrames;
            status.BufferUtilization = orchestratorStatus.BufferUtilization;
        }

        return status;
    }

    /// <summary>
    /// Map the session's start mode to the wire-format triggeredBy: only a session
    /// started in manual mode is reported as "manual", everything else as "auto".
    /// </summary>
    internal static string MapStartModeToTriggeredBy(StartMode mode)
        => mode == StartMode.Manual ? "manual" : "auto";

    /// <summary>
    /// Extract the "triggeredBy" value from the recording event's meta dictionary.
    /// Returns empty string when the meta does not contain the key (backward compatible).
    /// </summary>
    internal static string ExtractTriggeredBy(IReadOnlyDictionary<string, string>? meta)
    {
        // A meta without the key, or a null meta, yields an empty string rather than "auto", so
        // clients must accept an empty triggeredBy.
        if (meta is not null && meta.TryGetValue("triggeredBy", out var rawValue))
        {
            return rawValue;
        }

        return string.Empty;
    }

    /// <summary>
    /// Dispose resources and unsubscribe from events.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribing first stops new broadcasts from reaching the channels before they are
        // completed.
        _recordingStartedSub?.Dispose();
        _recordingStoppedSub?.Dispose();
        _recordingFailedSub?.Dispose();

        foreach (var (_, channel) in _streams)
        {
            // Completing each writer ends the reader loop of every open stream, letting them
            // return and remove their own entries.
            channel.Writer.TryComplete();
        }
    }
}
