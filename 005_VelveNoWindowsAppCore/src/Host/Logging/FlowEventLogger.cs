/*
 * Turns domain events from the event bus into two log records each: a one-line readable milestone,
 * then a compact camelCase JSON line tagged [FLOW_EVENT]. The constructor builds the shared
 * serializer options first and only then registers one handler per event type, keeping every
 * returned handle so Dispose can release them together. Handlers log synchronously and return a
 * completed task. All JSON goes through LogStructured, which catches serialization errors and logs
 * them instead of letting them escape the handler. Callers can also push milestones, checkpoints
 * and a per-session summary through the same two-record pattern.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Serialization;

namespace VelveNo.WindowsApp.Core.Host.Logging;

/// <summary>
/// Structured logger for flow events that subscribes to event bus and logs in JSON format.
/// Provides human-readable milestones and structured JSON logs.
/// </summary>
public sealed class FlowEventLogger : IDisposable
{
    private readonly ILogger<FlowEventLogger> _logger;
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Owns the handle returned by each Subscribe call for the lifetime of this logger.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
    /// <summary>
    /// Shared by every LogStructured call, so it must be fully configured before first use.
    /// System.Text.Json options lock once a serialization has used them, and adding a converter
    /// after that throws.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// When false, every handler passes an empty string for the {Emoji} placeholder. The message
    /// template and its properties stay the same and only the prefix disappears.
    /// </summary>
    private readonly bool _useEmojis;

    public FlowEventLogger(
        ILogger<FlowEventLogger> logger,
        IEventBus eventBus,
        bool useEmojis = true)
    {
        _logger = logger;
        _eventBus = eventBus;
        _useEmojis = useEmojis;

        // Compact output keeps each structured event on one log line. CamelCase turns
        // anonymous-type members such as DetectedSequence into detectedSequence.
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        // The identifier and confidence types are serialized through these converters rather than
        // as default objects; their exact JSON shape is defined by the converters themselves.
        _jsonOptions.Converters.Add(new GameSessionIdJsonConverter());
        _jsonOptions.Converters.Add(new MatchIdJsonConverter());
        _jsonOptions.Converters.Add(new RecordingIdJsonConverter());
        _jsonOptions.Converters.Add(new DetectionConfidenceJsonConverter());
        // Enums are written as camelCase names. allowIntegerValues lets a value with no matching
        // name be written as a number instead of failing the serialization.
        _jsonOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));

        // Subscribing last means the serializer options are complete before any handler can run
        // and call LogStructured.
        SubscribeToEvents();
    }

    /// <summary>
    /// Registers 17 handlers, one per event type. Each writes the readable line first and the JSON
    /// record second.
    /// </summary>
    private void SubscribeToEvents()
    {
        // Game Session Events
        _subscriptions.Add(_eventBus.Subscribe<GameSessionStarted>((e, ct) =>
        {
            _logger.LogInformation("{Emoji}GAME DETECTED: {GameName} (PID: {ProcessId}, SessionId: {SessionId})",
                _useEmojis ? "🎮 " : "",
                e.GameName,
                e.ProcessId,
                e.SessionId);

            // The window handle is converted to a 64-bit integer so the JSON carries a plain
            // number rather than a pointer-sized value.
            LogStructured("GameSessionStarted", new
            {
                e.SessionId,
                e.GameName,
                e.ProcessId,
                WindowHandle = e.WindowHandle.ToInt64(),
                e.StartedAt
            });

            // Handlers do only synchronous logging, so they return an already completed task; the
            // cancellation token is not used.
            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<GameWindowBound>((e, ct) =>
        {
            // The readable line logs the raw handle, while the JSON below converts it to a long
            // and adds BoundAt.
            _logger.LogInformation("{Emoji}WINDOW BOUND: SessionId: {SessionId}, HWND: {WindowHandle}, Fullscreen: {IsFullscreen}",
                _useEmojis ? "🔗 " : "",
                e.SessionId,
                e.WindowHandle,
                e.IsFullscreen);

            LogStructured("GameWindowBound", new
            {
                e.SessionId,
                WindowHandle = e.WindowHandle.ToInt64(),
                e.IsFullscreen,
                e.BoundAt
            });

            return Task.CompletedTask;
        }));

        // Match Session Events - Detection Flow
        _subscriptions.Add(_eventBus.Subscribe<MatchDetected>((e, ct) =>
        {
            // Confidence uses F2, so 0.876 prints as 0.88. A null map name prints as unknown here,
            // while the JSON below keeps null.
            _logger.LogInformation(
                "{Emoji}MATCH DETECTED #{Sequence}: {GameMode} (MatchId: {MatchId}, Confidence: {Confidence:F2}, Map: {MapName})",
                _useEmojis ? "🔍 " : "",
                e.DetectedSequence,
                e.GameMode,
                e.MatchId,
                e.Confidence.Value,
                e.MapName ?? "unknown");

            // Only the JSON record carries EventId, CorrelationId and CausationId; the readable
            // line above omits them.
            LogStructured("MatchDetected", new
            {
                e.EventId,
                e.MatchId,
                e.SessionId,
                e.GameMode,
                e.MapName,
                Confidence = e.Confidence.Value,
                e.DetectedSequence,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<MatchStarted>((e, ct) =>
        {
            // Missing values are filled only for display: the map name becomes unknown and the
            // player count 0, while the structured record keeps the original nulls. DebounceDelay
            // is shown in milliseconds, so 1.5 seconds prints as 1500.
            _logger.LogInformation(
                "{Emoji}MATCH STARTED: {GameMode} on {MapName} (MatchId: {MatchId}, Debounce: {DebounceMs}ms, Players: {PlayerCount})",
                _useEmojis ? "✅ " : "",
                e.GameMode,
                e.MapName ?? "unknown",
                e.MatchId,
                e.DebounceDelay.TotalMilliseconds,
                e.PlayerCount ?? 0);

            LogStructured("MatchStarted", new
            {
                e.EventId,
                e.MatchId,
                e.SessionId,
                e.GameMode,
                e.MapName,
                e.PlayerCount,
                DebounceMs = e.DebounceDelay.TotalMilliseconds,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<MatchEnded>((e, ct) =>
        {
            // A null end reason is displayed as normal; the JSON keeps EndReason exactly as given.
            _logger.LogInformation(
                "{Emoji}MATCH ENDED: {Outcome} (MatchId: {MatchId}, Reason: {EndReason})",
                _useEmojis ? "🏁 " : "",
                e.Outcome,
                e.MatchId,
                e.EndReason ?? "normal");

            LogStructured("MatchEnded", new
            {
                e.EventId,
                e.MatchId,
                e.SessionId,
                e.Outcome,
                e.EndReason,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<MatchFinalized>((e, ct) =>
        {
            // VideoDuration100ns uses the same 100-nanosecond unit as TimeSpan ticks, so
            // 300,000,000 converts to 30 seconds.
            var durationSeconds = TimeSpan.FromTicks(e.VideoDuration100ns).TotalSeconds;
            // Binary megabytes: 52,428,800 bytes / 1,048,576 = 50.0, printed with F1.
            var fileSizeMB = e.FileSizeBytes / (1024.0 * 1024.0);

            _logger.LogInformation(
                "{Emoji}RECORDING SAVED: {VideoPath} ({SizeMB:F1}MB, {DurationSec:F1}s, {Width}x{Height}@{Fps:F1}fps, {Container}/{VideoCodec})",
                _useEmojis ? "💾 " : "",
                e.VideoPath,
                fileSizeMB,
                durationSeconds,
                e.Width,
                e.Height,
                e.AvgFps,
                e.Container,
                e.VideoCodec);

            // Both raw and derived values are kept: bytes and MB, 100ns units and seconds. Width
            // and height are merged into one string such as 1920x1080.
            LogStructured("MatchFinalized", new
            {
                e.EventId,
                e.MatchId,
                e.SessionId,
                e.RecordingId,
                e.VideoPath,
                e.FileSizeBytes,
                FileSizeMB = fileSizeMB,
                e.VideoDuration100ns,
                VideoDurationSeconds = durationSeconds,
                e.Container,
                e.VideoCodec,
                e.AudioCodec,
                Resolution = $"{e.Width}x{e.Height}",
                e.AvgFps,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<MatchFailed>((e, ct) =>
        {
            // Failures log at Error level, whereas MatchAbandoned and EncoderDegraded use Warning.
            _logger.LogError(
                "{Emoji}MATCH FAILED: {Code} - {Reason} (MatchId: {MatchId})",
                _useEmojis ? "❌ " : "",
                e.Code,
                e.Reason ?? "unknown",
                e.MatchId);

            // ErrorMessage and ErrorDetailsHash appear only in the structured record, not in the
            // readable line.
            LogStructured("MatchFailed", new
            {
                e.EventId,
                e.MatchId,
                e.SessionId,
                e.Code,
                e.Reason,
                e.ErrorMessage,
                e.ErrorDetailsHash,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<MatchAbandoned>((e, ct) =>
        {
            // Elapsed time is shown in minutes with F1 here but written to JSON in seconds, so 90
            // seconds shows 1.5min and ElapsedSeconds 90.
            _logger.LogWarning(
                "{Emoji}MATCH ABANDONED: {Reason} after {ElapsedMinutes:F1}min (MatchId: {MatchId}, PartialSaved: {PartialSaved})",
                _useEmojis ? "⚠\uFE0F " : "",
                e.Reason,
                e.ElapsedTime.TotalMinutes,
                e.MatchId,
                e.PartialRecordingSaved);

            LogStructured("MatchAbandoned", new
            {
                e.EventId,
                e.MatchId,
                e.SessionId,
                e.Reason,
                ElapsedSeconds = e.ElapsedTime.TotalSeconds,
                e.PartialRecordingSaved,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        // Recording Events
        _subscriptions.Add(_eventBus.Subscribe<RecordingStartedEvent>((e, ct) =>
        {
            // Recording options are flattened from e.Options into top-level fields in both
            // records.
            _logger.LogInformation(
                "{Emoji}RECORDING STARTED: Quality: {Quality}, FPS: {Fps}, Mic: {Mic}, Speakers: {Speakers}",
                _useEmojis ? "🔴 " : "",
                e.Options.Quality,
                e.Options.Fps,
                e.Options.Mic,
                e.Options.Speakers);

            // OutputPath is written only to the JSON record, not the readable line.
            LogStructured("RecordingStarted", new
            {
                e.EventId,
                e.SessionId,
                e.MatchId,
                Quality = e.Options.Quality,
                e.Options.Fps,
                e.Options.Mic,
                e.Options.Speakers,
                e.Options.OutputPath,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<RecordingStoppedEvent>((e, ct) =>
        {
            _logger.LogInformation(
                "{Emoji}RECORDING STOPPED: {FramesRecorded} frames in {DurationSec:F1}s",
                _useEmojis ? "⏹\uFE0F " : "",
                e.FramesRecorded,
                e.Duration.TotalSeconds);

            LogStructured("RecordingStopped", new
            {
                e.EventId,
                e.SessionId,
                e.MatchId,
                e.FramesRecorded,
                DurationSeconds = e.Duration.TotalSeconds,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<RecordingFailedEvent>((e, ct) =>
        {
            // Unlike MatchFailed, this line names the session as well as the match, and a null
            // reason shows as unknown.
            _logger.LogError(
                "{Emoji}RECORDING FAILED: {Code} - {Reason} (SessionId: {SessionId}, MatchId: {MatchId})",
                _useEmojis ? "❌ " : "",
                e.Code,
                e.Reason ?? "unknown",
                e.SessionId,
                e.MatchId);

            LogStructured("RecordingFailed", new
            {
                e.EventId,
                e.SessionId,
                e.MatchId,
                e.Code,
                e.Reason,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<EncoderDegradedEvent>((e, ct) =>
        {
            // The readable line shows current against target FPS with F1, for example 42.5/60.0.
            _logger.LogWarning(
                "{Emoji}ENCODER DEGRADED: {Reason} (Dropped: {DroppedFrames}, Backpressure: {BackpressureMs}ms, FPS: {CurrentFps:F1}/{TargetFps:F1})",
                _useEmojis ? "⚠\uFE0F " : "",
                e.Reason,
                e.DroppedFrames,
                e.BackpressureMs,
                e.CurrentFps,
                e.TargetFps);

            LogStructured("EncoderDegraded", new
            {
                e.EventId,
                e.SessionId,
                e.MatchId,
                e.Reason,
                e.DroppedFrames,
                e.BackpressureMs,
                e.CurrentFps,
                e.TargetFps,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<EncoderRecoveredEvent>((e, ct) =>
        {
            _logger.LogInformation(
                "{Emoji}ENCODER RECOVERED: FPS back to {CurrentFps:F1}",
                _useEmojis ? "✅ " : "",
                e.CurrentFps);

            LogStructured("EncoderRecovered", new
            {
                e.EventId,
                e.SessionId,
                e.MatchId,
                e.CurrentFps,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<AudioCaptureStartedEvent>((e, ct) =>
        {
            // Sample rate and channel count are logged as given, for example 48000Hz, 2ch.
            _logger.LogInformation(
                "{Emoji}AUDIO CAPTURE STARTED: {DeviceName} ({SampleRate}Hz, {Channels}ch)",
                _useEmojis ? "🎤 " : "",
                e.DeviceName,
                e.SampleRate,
                e.Channels);

            LogStructured("AudioCaptureStarted", new
            {
                e.EventId,
                e.SessionId,
                e.MatchId,
                e.DeviceName,
                e.SampleRate,
                e.Channels,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<RecordingFinalizationCompletedEvent>((e, ct) =>
        {
            // Same binary-megabyte conversion as MatchFinalized. Here the duration is already a
            // TimeSpan, so no tick conversion is needed.
            var fileSizeMB = e.FileSizeBytes / (1024.0 * 1024.0);

            _logger.LogInformation(
                "{Emoji}FINALIZATION COMPLETE: {FinalPath} ({SizeMB:F1}MB, {DurationSec:F1}s)",
                _useEmojis ? "📦 " : "",
                e.FinalPath,
                fileSizeMB,
                e.Duration.TotalSeconds);

            LogStructured("RecordingFinalizationCompleted", new
            {
                e.EventId,
                e.SessionId,
                e.MatchId,
                e.RecordingId,
                e.FinalPath,
                e.FileSizeBytes,
                FileSizeMB = fileSizeMB,
                DurationSeconds = e.Duration.TotalSeconds,
                e.Timestamp,
                e.CorrelationId,
                e.CausationId
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<GameSessionEnded>((e, ct) =>
        {
            _logger.LogInformation(
                "{Emoji}GAME SESSION ENDED: SessionId: {SessionId}",
                _useEmojis ? "🛑 " : "",
                e.SessionId);

            // Like the start event, this record has no EventId or correlation identifiers; only
            // the session identifier and end time are written.
            LogStructured("GameSessionEnded", new
            {
                e.SessionId,
                e.EndedAt
            });

            return Task.CompletedTask;
        }));

        _subscriptions.Add(_eventBus.Subscribe<GameSessionFailed>((e, ct) =>
        {
            _logger.LogError(
                "{Emoji}GAME SESSION FAILED: {Error} (SessionId: {SessionId})",
                _useEmojis ? "❌ " : "",
                e.Error,
                e.SessionId);

            LogStructured("GameSessionFailed", new
            {
                e.SessionId,
                e.Error,
                e.FailedAt
            });

            return Task.CompletedTask;
        }));

        // Written once after registration; on the first call _subscriptions.Count is 17 at this
        // point.
        _logger.LogInformation(
            "{Emoji}Flow event logger initialized with {Count} event subscriptions",
            _useEmojis ? "📊 " : "",
            _subscriptions.Count);
    }

    /// <summary>
    /// Serializes data with the shared options and logs it as one Information line, with the event
    /// name as a separate property. Any exception from serialization, for example from a converter,
    /// is caught and logged as an error naming the event. A bad payload then costs only that JSON
    /// line, and the readable line already written stays.
    /// </summary>
    private void LogStructured(string eventName, object data)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(data, _jsonOptions);
            _logger.LogInformation("[FLOW_EVENT] {EventName}: {Json}", eventName, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to serialize flow event {EventName}", eventName);
        }
    }

    /// <summary>
    /// Log a flow milestone with custom data.
    /// </summary>
    public void LogMilestone(string name, string message, object? data = null)
    {
        // The readable line is always written. A structured record follows only when data is
        // supplied, named Milestone_ plus the name, so name Warmup gives Milestone_Warmup.
        _logger.LogInformation(
            "{Emoji}MILESTONE: {Name} - {Message}",
            _useEmojis ? "🎯 " : "",
            name,
            message);

        if (data != null)
        {
            LogStructured($"Milestone_{name}", data);
        }
    }

    /// <summary>
    /// Log a checkpoint with metrics.
    /// </summary>
    public void LogCheckpoint(string checkpoint, Dictionary<string, object>? metrics = null)
    {
        // Metrics go through the same serializer, but dictionary keys keep their original casing
        // because the naming policy covers only properties, so a key FrameCount stays FrameCount.
        // No metrics means only the readable line.
        _logger.LogInformation(
            "{Emoji}CHECKPOINT: {Checkpoint}",
            _useEmojis ? "📍 " : "",
            checkpoint);

        if (metrics != null)
        {
            LogStructured($"Checkpoint_{checkpoint}", metrics);
        }
    }

    /// <summary>
    /// Log complete flow summary for a session.
    /// </summary>
    public void LogFlowSummary(
        GameSessionId sessionId,
        int matchesDetected,
        int matchesStarted,
        int matchesCompleted,
        int recordingsSaved,
        TimeSpan sessionDuration)
    {
        // Padding a one-character string to 60 with the same character yields a 60-character rule
        // line that frames the summary block.
        _logger.LogInformation("=".PadRight(60, '='));
        _logger.LogInformation("FLOW SUMMARY FOR SESSION {SessionId}", sessionId);
        _logger.LogInformation("-".PadRight(60, '-'));
        _logger.LogInformation("Matches Detected:  {Count}", matchesDetected);
        _logger.LogInformation("Matches Started:   {Count}", matchesStarted);
        _logger.LogInformation("Matches Completed: {Count}", matchesCompleted);
        _logger.LogInformation("Recordings Saved:  {Count}", recordingsSaved);
        // The hh\:mm\:ss format shows only the hours component, so 1 h 5 min 3 s prints 01:05:03
        // and whole days are not shown. The JSON below carries total seconds instead.
        _logger.LogInformation("Session Duration:  {Duration:hh\\:mm\\:ss}", sessionDuration);
        _logger.LogInformation("=".PadRight(60, '='));

        // SessionId here is the GameSessionId value itself, so its JSON form depends on the
        // converters registered in the constructor.
        LogStructured("FlowSummary", new
        {
            SessionId = sessionId,
            MatchesDetected = matchesDetected,
            MatchesStarted = matchesStarted,
            MatchesCompleted = matchesCompleted,
            RecordingsSaved = recordingsSaved,
            SessionDurationSeconds = sessionDuration.TotalSeconds
        });
    }

    public void Dispose()
    {
        // Disposes each stored subscription handle in order and then clears the list. A second
        // Dispose call finds the list empty and does nothing.
        foreach (var sub in _subscriptions)
            sub.Dispose();

        _subscriptions.Clear();
    }
}
