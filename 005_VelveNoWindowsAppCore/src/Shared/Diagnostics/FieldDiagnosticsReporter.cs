/*
 * Turns capture telemetry, recording counters and match finalization events from the event bus
 * into warnings on the field report sink. Capture telemetry is reported right away, but only for
 * the three stall and publishing kinds. For recording diagnostics, the match boundary is judged at
 * once from the stop-time facts and the catalog's score limits. Recording health needs both the
 * video counters and the file duration from MatchFinalized, and these can arrive in either order.
 * Whichever arrives first is parked under a lock, keyed by match id; the second arrival removes it
 * and calls Judge. Subscribe must run before any events are handled, and Dispose drops the
 * subscriptions.
 */
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

/// <summary>
/// Feeds every match's recording counters and its stop reason into the field-diagnostics pipeline
/// instead of only writing them to this session's log.
/// Two judgements ride the data here:
/// <list type="bullet">
/// <item><description><b>Recording health</b> (<see cref="RecordingHealth"/>): the recording's
/// counters are checked against the length of the written file.</description></item>
/// <item><description><b>Match boundary</b> (<see cref="MatchBoundary"/>): a match stopped below its
/// configured score cap is reported.</description></item>
/// </list>
/// The recording counters and the match's finalization arrive at different moments, so whichever
/// arrives first is parked briefly and the two are judged together when both are in.
/// </summary>
public sealed class FieldDiagnosticsReporter : IEventSubscriber, IDisposable
{
    /// <summary>Parked at most this many matches while waiting for the other half of the pair.</summary>
    private const int MaxPending = 8;

    private readonly IEventBus _eventBus;
    private readonly IFieldReport _report;
    private readonly ICatalogProvider _catalog;
    private readonly ILogger<FieldDiagnosticsReporter> _logger;
    /// <summary>
    /// Guards both pending dictionaries so that checking one and parking into the other happen as a
    /// single step. Without it, a stats event and a finalized event for the same match could each
    /// miss the other and both stay parked.
    /// </summary>
    private readonly object _pairing = new();
    /// <summary>
    /// Video counters waiting for their MatchFinalized, stamped with arrival time so Trim can evict
    /// the oldest.
    /// </summary>
    private readonly Dictionary<Guid, (RecordingVideoStats Stats, DateTimeOffset At)> _pendingStats = new();
    /// <summary>
    /// File durations (null when unknown) waiting for their recording counters, stamped with
    /// arrival time in the same way.
    /// </summary>
    private readonly Dictionary<Guid, (double? Duration, DateTimeOffset At)> _pendingFinalized = new();
    private readonly List<IDisposable> _subscriptions = [];

    public FieldDiagnosticsReporter(
        IEventBus eventBus,
        IFieldReport report,
        ICatalogProvider catalog,
        ILogger<FieldDiagnosticsReporter> logger)
    {
        _eventBus = eventBus;
        _report = report;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>Must be called once at host startup.</summary>
    public void Subscribe()
    {
        // Each handle is kept so Dispose can unsubscribe it.
        _subscriptions.Add(_eventBus.Subscribe<RecordingDiagnosticsCaptured>(OnDiagnosticsAsync));
        _subscriptions.Add(_eventBus.Subscribe<MatchFinalized>(OnFinalizedAsync));
        _subscriptions.Add(_eventBus.Subscribe<CaptureTelemetry>(OnCaptureTelemetryAsync));
    }

    /// <summary>
    /// Reports capture stalls (recovered or failed) and frames that were not published as warnings
    /// to the field sink; other telemetry kinds are ignored.
    /// </summary>
    internal Task OnCaptureTelemetryAsync(CaptureTelemetry e, CancellationToken ct)
    {
        // Only these three kinds map to a key; any other kind yields null and returns below
        // without reporting.
        var kind = e.Kind switch
        {
            CaptureTelemetryKind.StallRecovered => "stall-recovered",
            CaptureTelemetryKind.StallFailed => "stall-failed",
            CaptureTelemetryKind.FramesNotPublished => "frames-not-published",
            _ => null!
        };
        if (kind is null)
        {
            return Task.CompletedTask;
        }

        // Reported per occurrence; it does not wait for the match's score.
        try
        {
            // Optional durations are rounded to one decimal of seconds, so a 12.34 s frame gap
            // becomes 12.3; missing ones stay null.
            var context = new Dictionary<string, object?>
            {
                ["session_id"] = e.SessionId.ToString("N"),
                ["game"] = e.GameName,
                ["frame_gap_s"] = e.FrameGap is { } gap ? Math.Round(gap.TotalSeconds, 1) : null,
                ["restart_attempt"] = e.RestartAttempt,
                ["restart_s"] = e.RestartDuration is { } spent ? Math.Round(spent.TotalSeconds, 1) : null,
                ["detail"] = e.Detail,
                ["width"] = e.Width,
                ["height"] = e.Height,
                ["frames_captured"] = e.FramesCaptured,
                ["ring_frames_copied"] = e.RingFramesCopied,
                ["ring_dropped_no_free_slot"] = e.RingDroppedNoFreeSlot,
                ["ring_dropped_size_mismatch"] = e.RingDroppedSizeMismatch,
            };
            _report.Warn(
                $"capture-health/{kind}",
                $"Capture {kind.Replace('-', ' ')} ({e.GameName}, {e.FrameGap?.TotalSeconds:F1} s without frames)",
                context);
        }
        catch (Exception ex)
        {
            // Report failures are logged and swallowed, so a failing sink does not fault the event
            // handler.
            _logger.LogWarning(ex, "[diagnostics] Capture telemetry report failed for {SessionId}", e.SessionId);
        }

        return Task.CompletedTask;
    }

    internal Task OnDiagnosticsAsync(RecordingDiagnosticsCaptured e, CancellationToken ct)
    {
        try
        {
            var facts = e.FactsAtStop;
            // ModeId wins, and GameMode is the fallback when ModeId is null.
            var modeId = facts?.ModeId ?? facts?.GameMode;
            // The catalog is consulted only when both a mode and a game are known; otherwise the
            // score target and score kind stay null.
            var catalogReady = !string.IsNullOrWhiteSpace(modeId) && !string.IsNullOrWhiteSpace(facts?.Game);
            // A map-specific score limit takes precedence. When the map name is blank or the
            // catalog returns no limit for it, the mode's max score is used.
            var scoreTarget = catalogReady
                ? ((!string.IsNullOrWhiteSpace(facts!.MapName) ? _catalog.GetMapScoreLimit(facts.MapName!, modeId!, facts.Game!) : null) ?? _catalog.GetModeMaxScore(modeId!, facts.Game!))
                : null;
            var scoreKind = catalogReady ? _catalog.GetModeScoreKind(modeId!, facts!.Game!) : null;

            // Runs before the video check, so the boundary is judged even when nothing was
            // recorded.
            var boundary = MatchBoundary.Evaluate(facts, e.StopReason, scoreTarget, scoreKind);
            var boundaryIssue = boundary.Issue;
            if (boundaryIssue is not null)
            {
                _logger.LogWarning(
                    "[diagnostics] Match {MatchId} ended below its score cap: {Team}-{Opposing} of {Cap} ({Mode}, stop {Reason})",
                    e.MatchId, facts?.TeamScore, facts?.OpposingTeamScore, scoreTarget, modeId, e.StopReason);
                _report.Warn(
                    $"match-boundary/{boundaryIssue}",
                    $"Match ended below its score cap ({facts?.TeamScore}-{facts?.OpposingTeamScore} of {scoreTarget}, {modeId})",
                    WithMatch(boundary.Context, e.MatchId.Value));
            }

            // With no counters nothing is parked, so a MatchFinalized for this match waits in
            // _pendingFinalized until Trim evicts it.
            if (e.Video is null)
            {
                _logger.LogInformation("[diagnostics] Recording health for {MatchId}: not judged (no video counters - nothing was written)", e.MatchId);
                return Task.CompletedTask;
            }

            double? fileSeconds = null;
            bool pairReady = false;
            lock (_pairing)
            {
                // If the finalized half already arrived, take it and judge outside the lock;
                // otherwise park the counters. A repeated event for the same match overwrites the
                // earlier parked entry.
                if (_pendingFinalized.Remove(e.MatchId.Value, out var finalized))
                {
                    pairReady = true;
                    fileSeconds = finalized.Duration;
                }
                else
                {
                    _pendingStats[e.MatchId.Value] = (e.Video, DateTimeOffset.UtcNow);
                    Trim(_pendingStats);
                }
            }

            if (pairReady)
            {
                Judge(e.MatchId.Value, e.Video, fileSeconds);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[diagnostics] Match boundary check failed for {MatchId}", e.MatchId);
        }

        return Task.CompletedTask;
    }

    internal Task OnFinalizedAsync(MatchFinalized e, CancellationToken ct)
    {
        try
        {
            // The duration comes in 100-ns units, so 1_800_000_000 / 10_000_000 = 180 s. Zero or
            // negative means unknown and becomes null, which RecordingHealth.Evaluate receives as
            // is.
            double? fileSeconds = e.VideoDuration100ns > 0 ? e.VideoDuration100ns / 10_000_000d : null;
            RecordingVideoStats? stats = null;

            lock (_pairing)
            {
                // Mirrors the pairing in OnDiagnosticsAsync: consume the parked counters, or park
                // this duration for them.
                if (_pendingStats.Remove(e.MatchId.Value, out var pending))
                {
                    stats = pending.Stats;
                }
                else
                {
                    _pendingFinalized[e.MatchId.Value] = (fileSeconds, DateTimeOffset.UtcNow);
                    Trim(_pendingFinalized);
                }
            }

            if (stats is not null)
            {
                Judge(e.MatchId.Value, stats, fileSeconds);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[diagnostics] Recording health check failed for {MatchId}", e.MatchId);
        }

        return Task.CompletedTask;
    }

    private void Judge(Guid matchId, RecordingVideoStats stats, double? fileSeconds)
    {
        var health = RecordingHealth.Evaluate(stats, fileSeconds);
        // The match id is added to a copy of the evaluation's context, leaving health.Context
        // untouched.
        var context = WithMatch(health.Context, matchId);

        _logger.LogInformation(
            "[diagnostics] Recording health for {MatchId}: {Verdict} {@Context}",
            matchId, health.Healthy ? "healthy" : string.Join("+", health.Issues), context);

        // Healthy results are only logged. Unhealthy ones also go to the sink, with the issues
        // joined by '+' into the kind key, so issues A and B give recording-health/A+B.
        if (!health.Healthy)
        {
            _report.Warn(
                "recording-health/" + string.Join("+", health.Issues),
                $"Recording health: {string.Join(", ", health.Issues)} ({stats.Codec} {stats.EncoderKind} @ {stats.ConfiguredFps} fps)",
                context);
        }
    }

    private static void Trim<T>(Dictionary<Guid, (T Value, DateTimeOffset At)> pending)
    {
        // Evicts the entry with the oldest arrival time until at most MaxPending remain, so adding
        // a ninth entry removes one. Each pass sorts the entries, which stays cheap at this size.
        while (pending.Count > MaxPending)
        {
            var oldest = pending.OrderBy(kv => kv.Value.At).First().Key;
            pending.Remove(oldest);
        }
    }

    private static IReadOnlyDictionary<string, object?> WithMatch(
        IReadOnlyDictionary<string, object?> context, Guid matchId) =>
        new Dictionary<string, object?>(context) { ["match_id"] = matchId.ToString("N") };

    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }

        // Clearing makes a second Dispose a no-op.
        _subscriptions.Clear();
    }
}
