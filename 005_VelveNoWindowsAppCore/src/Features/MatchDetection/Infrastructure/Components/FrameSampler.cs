using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
///     Components for OCR Consumer Pipeline.
///     Encapsulates responsibility for adaptive frame sampling (phase-aware + degradation detection).
/// </summary>
public sealed class FrameSampler : IFrameSampler, IDisposable
{
    /// <summary>
    /// Minimum gap between two raised degradations, so a sustained slowdown produces at most one
    /// event per 30 seconds.
    /// </summary>
    private static readonly TimeSpan DegradationCooldown = TimeSpan.FromSeconds(30);
    private readonly object _lock = new();
    private readonly ILogger<FrameSampler> _logger;
    private readonly ISamplingPolicy _samplingPolicy;

    private VelveNo.WindowsApp.Core.Features.MatchDetection.Application.OcrConsumerOptions _options;
    private ISamplingConfiguration _configuration;
    private GamePhase _currentPhase = GamePhase.InLobby;
    private TimeSpan _samplingInterval;
    private DateTimeOffset _lastSampleTime = DateTimeOffset.MinValue;
    private Queue<DateTimeOffset> _recentSamples;
    private DateTimeOffset _lastDegradationCheck = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastDegradationRaised = DateTimeOffset.MinValue;
    private int _frameDropsThisMinute;
    private DateTimeOffset _lastFrameDropWarning = DateTimeOffset.MinValue;
    private double _lastComputedFps;

    /// <summary>
    ///     Gets the current game phase.
    /// </summary>
    public GamePhase CurrentPhase => _currentPhase;

    /// <summary>
    ///     Gets the current sampling interval.
    /// </summary>
    public TimeSpan CurrentSamplingInterval => _samplingInterval;

    /// <summary>
    ///     Gets the last computed FPS.
    /// </summary>
    public double LastComputedFps => _lastComputedFps;

    /// <summary>
    ///     Event raised when sampling degradation is detected.
    /// </summary>
    public event Action<SamplingDegradation> OnDegradation;

    public FrameSampler(
        ILogger<FrameSampler> logger,
        ISamplingPolicy samplingPolicy,
        OcrConsumerOptions options)
    {
        _logger = logger;
        _samplingPolicy = samplingPolicy;
        _options = options;

        // Capacity hint only; the window size is enforced by the trimming loop in
        // ShouldSampleFrame.
        _recentSamples = new Queue<DateTimeOffset>(options.DegradationSampleWindow);
        UpdateSamplingInterval();
    }

    public void UpdateConfiguration(ISamplingConfiguration configuration)
    {
        lock (_lock)
        {
            _configuration = configuration;
            UpdateSamplingInterval();
        }
    }

    /// <summary>
    ///     Updates configurable options (e.g., degradation check interval).
    /// </summary>
    public void UpdateOptions(OcrConsumerOptions options)
    {
        lock (_lock)
        {
            _options = options;
            // Replacing the queue discards the collected timestamps, so the FPS estimate restarts
            // from empty after an options change.
            _recentSamples = new Queue<DateTimeOffset>(options.DegradationSampleWindow);
            UpdateSamplingInterval();
        }
    }

    public void UpdatePhase(GamePhase newPhase)
    {
        lock (_lock)
        {
            if (_currentPhase != newPhase)
            {
                _currentPhase = newPhase;
                UpdateSamplingInterval();
            }
        }
    }

    /// <summary>
    /// Depends on _currentPhase, _configuration and _options, so every setter of those calls it.
    /// _configuration is null until UpdateConfiguration runs, and the policy receives that null.
    /// </summary>
    private void UpdateSamplingInterval()
    {
        _ = _samplingInterval;
        _samplingInterval = _samplingPolicy.GetSamplingInterval(_currentPhase, _configuration, _options);
    }

    /// <summary>
    /// Returns true at most once per sampling interval. The first call always samples because
    /// _lastSampleTime starts at MinValue.
    /// </summary>
    public bool ShouldSampleFrame()
    {
        Action<SamplingDegradation> handler = null;
        SamplingDegradation degradation = null;

        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            if (now - _lastSampleTime < _samplingInterval)
            {
                return false;
            }

            _lastSampleTime = now;

            // Track samples for degradation detection
            _recentSamples.Enqueue(now);
            // Keeps only the newest DegradationSampleWindow timestamps, so the measured rate
            // reflects recent load rather than the whole session.
            while (_recentSamples.Count > _options.DegradationSampleWindow)
            {
                _recentSamples.Dequeue();
            }

            degradation = TryDetectDegradation(now);
            if (degradation != null)
            {
                // The handler is copied under the lock so the invocation below uses a stable
                // reference even if Dispose clears the event meanwhile.
                handler = OnDegradation;
            }
        }

        // Fire degradation event outside lock to avoid deadlocks
        if (degradation != null && handler != null)
        {
            // Runs on the thread pool so a slow handler never delays the frame loop; exceptions
            // are logged instead of going unobserved.
            _ = Task.Run(() =>
            {
                try
                {
                    handler.Invoke(degradation);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Degradation handler threw exception");
                }
            });
        }

        return true;
    }

    /// <summary>
    ///     Detect if actual FPS deviates significantly from expected FPS.
    /// </summary>
    private SamplingDegradation TryDetectDegradation(DateTimeOffset now)
    {
        // Throttles the check itself; the check timestamp advances even when too few samples
        // exist, so the next attempt waits a full interval.
        if (now - _lastDegradationCheck < _options.DegradationCheckInterval)
        {
            return null;
        }

        _lastDegradationCheck = now;

        if (_recentSamples.Count < 2)
        {
            return null;
        }

        // Calculate actual FPS from samples
        var oldestSample = _recentSamples.First();
        // Uses the span between the oldest and newest timestamps. Identical timestamps give zero
        // and are skipped to avoid dividing by zero.
        var timeSpan = (_recentSamples.Last() - oldestSample).TotalSeconds;
        if (timeSpan <= 0)
        {
            return null;
        }

        // Calculate actual FPS from samples (number of intervals, not samples)
        var actualFps = (_recentSamples.Count - 1) / timeSpan;

        // Track for diagnostics
        _lastComputedFps = actualFps;

        if (_samplingInterval.TotalMilliseconds <= 0)
        {
            _logger.LogWarning("Invalid sampling interval: {Interval}ms",
                _samplingInterval.TotalMilliseconds);
            return null;
        }

        // Example: a 250 ms interval gives 4 fps expected; with a threshold ratio of 0.5, anything
        // below 2 fps counts as degraded.
        var expectedFps = 1000.0 / _samplingInterval.TotalMilliseconds;

        // If actual FPS is significantly lower than expected, system is overloaded
        if (actualFps < expectedFps * _options.DegradationFpsThresholdRatio)
        {
            // Check cooldown
            if (now - _lastDegradationRaised < DegradationCooldown)
            {
                _logger.LogTrace("Degradation detected but in cooldown period");
                return null;
            }

            _lastDegradationRaised = now;

            // The session id is left empty here; it is not known at this level and is expected to
            // be filled in downstream.
            return new SamplingDegradation(
                Guid.NewGuid(),
                GameSessionId.Empty, // Will be set by caller
                DegradationReason.SlowProcessing,
                expectedFps,
                actualFps,
                _recentSamples.Count,
                now);
        }

        return null;
    }

    /// <summary>
    ///     Reset sampling state.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _recentSamples.Clear();
            // Resetting to MinValue lets the next ShouldSampleFrame call sample immediately.
            _lastSampleTime = DateTimeOffset.MinValue;
            _lastDegradationRaised = DateTimeOffset.MinValue;
            _frameDropsThisMinute = 0;
            _lastComputedFps = 0;
            _logger.LogDebug("Frame sampler reset");
        }
    }

    /// <summary>
    ///     Log frame drop with rate limiting to prevent log spam.
    /// </summary>
    public void LogFrameDropIfNeeded()
    {
        var now = DateTimeOffset.UtcNow;

        lock (_lock)
        {
            // Reset counter every minute
            if (now - _lastFrameDropWarning > TimeSpan.FromMinutes(1))
            {
                _frameDropsThisMinute = 0;
                _lastFrameDropWarning = now;
            }

            // Drops are still counted past the limit, so only the logging is suppressed, not the
            // tracking.
            _frameDropsThisMinute++;

            // Only log if under rate limit
            if (_frameDropsThisMinute <= _options.FrameDropWarningRateLimit)
            {
                _logger.LogDebug("Frame queue full, dropping frame (count: {Count})",
                    _frameDropsThisMinute);
            }
        }
    }

    /// <summary>
    ///     Clean up resources.
    /// </summary>
    public void Dispose()
    {
        OnDegradation = null;
    }
}
