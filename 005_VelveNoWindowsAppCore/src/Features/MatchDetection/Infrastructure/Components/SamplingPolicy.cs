using System;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
/// Determines sampling intervals for OCR detection, delegating to the policy when it supplies a
/// positive per-phase value and falling back to <see cref="OcrConsumerOptions"/> per-phase rates
/// otherwise. This ensures settings remain functional even with future policies that omit sampling
/// hints, while preferring policy guidance when available for bundle-specific tuning.
///
/// Fallback logic:
///   1. Query the policy via ISamplingConfiguration for the current phase
///   2. If there is no policy value or it is not positive, synthesize from OcrConsumerOptions fields
///   3. Clamp the options-based values to a bounded range to prevent invalid sample rates
/// </summary>
public sealed class SamplingPolicy : ISamplingPolicy
{
    private readonly ILogger<SamplingPolicy> _logger;

    // Minimum sampling interval (reasonable performance boundary).
    private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan DefaultFallback = TimeSpan.FromMilliseconds(1000);

    public SamplingPolicy(ILogger<SamplingPolicy> logger)
    {
        _logger = logger;
    }

    public TimeSpan GetSamplingInterval(GamePhase phase, ISamplingConfiguration? configuration, OcrConsumerOptions options)
    {
        // Try policy first if it supplies a positive value for this phase
        var policyValue = configuration?.GetInterval(phase);
        // A policy value is taken as-is, with no Min/Max clamp; only the options path is bounded.
        if (policyValue is { } interval && interval > TimeSpan.Zero)
        {
            _logger.LogTrace("Using the policy's sampling interval for {Phase}: {Interval}ms",
                phase, interval.TotalMilliseconds);
            return interval;
        }

        // Fallback to options-based sampling rates
        var optionValue = GetOptionsInterval(phase, options);
        // The per-phase fallback is used only when the options value falls below MinInterval.
        // Because the options accessors already floor at 1000 ms, that does not happen with them.
        var fallback = GetOptionsFallback(phase, options);
        var normalized = NormalizeInterval(optionValue, fallback);

        _logger.LogTrace("Using options-based sampling interval for {Phase}: {Interval}ms (no policy override)",
            phase, normalized.TotalMilliseconds);

        return normalized;
    }

    private TimeSpan GetOptionsInterval(GamePhase phase, OcrConsumerOptions options)
    {
        return phase switch
        {
            GamePhase.InLobby => options.LobbyPhaseSamplingRate(),
            GamePhase.MatchStarting => options.PreMatchSamplingRate(),
            GamePhase.InMatch => options.InMatchSamplingRate(),
            GamePhase.MatchEnding => options.PostMatchSamplingRate(),
            GamePhase.Unspecified => options.DefaultSamplingRate(),
            _ => options.DefaultSamplingRate()
        };
    }

    private TimeSpan GetOptionsFallback(GamePhase phase, OcrConsumerOptions options)
    {
        return phase switch
        {
            GamePhase.InMatch => TimeSpan.FromMilliseconds(2000),
            GamePhase.MatchStarting => TimeSpan.FromMilliseconds(1000),
            GamePhase.MatchEnding => TimeSpan.FromMilliseconds(1000),
            _ => options.DefaultSamplingRate()
        };
    }

    private TimeSpan NormalizeInterval(TimeSpan value, TimeSpan fallback)
    {
        // A zero or negative value already fails the MinInterval test; both checks lead to the
        // fallback.
        if (value <= TimeSpan.Zero || value < MinInterval)
        {
            _logger.LogWarning("Invalid sampling interval {Value}ms, using fallback {Fallback}ms",
                value.TotalMilliseconds, fallback.TotalMilliseconds);
            return NormalizeFallback(fallback);
        }

        if (value > MaxInterval)
        {
            _logger.LogWarning("Sampling interval {Value}ms exceeds maximum, capping at {Max}ms",
                value.TotalMilliseconds, MaxInterval.TotalMilliseconds);
            return MaxInterval;
        }

        return value;
    }

    private TimeSpan NormalizeFallback(TimeSpan fallback)
    {
        // This guard matters for the default branch of GetOptionsFallback, whose value also comes
        // from options.
        if (fallback <= TimeSpan.Zero || fallback < MinInterval)
        {
            return DefaultFallback;
        }

        if (fallback > MaxInterval)
        {
            return MaxInterval;
        }

        return fallback;
    }
}
