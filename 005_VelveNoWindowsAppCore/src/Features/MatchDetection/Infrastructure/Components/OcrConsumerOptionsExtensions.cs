using System;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
/// Convenience accessors for the per-phase sampling intervals on
/// <see cref="OcrConsumerOptions"/>, so call sites read like <c>options.InMatchSamplingRate()</c>.
/// </summary>
public static class OcrConsumerOptionsExtensions
{
    /// <summary>Default lobby capture interval (1 s).</summary>
    private const int DefaultLobbyMs = 1000;
    private const int DefaultPreMatchMs = 1000;
    private const int DefaultInMatchMs = 2000;
    private const int DefaultPostMatchMs = 1000;
    private const int DefaultMs = 1000;

    /// <summary>Floor for any read cadence.</summary>
    public const int MinSamplingMs = 1000;

    /// <summary>
    /// For example, 250 configured gives 1000 ms, null for in-match gives 2000 ms, and 3000
    /// configured gives 3000 ms. There is no upper bound here.
    /// </summary>
    private static TimeSpan Clamped(int? configured, int fallback)
        => TimeSpan.FromMilliseconds(Math.Max(MinSamplingMs, configured ?? fallback));

    /// <summary>
    /// Sampling interval while in the lobby.
    /// </summary>
    public static TimeSpan LobbyPhaseSamplingRate(this OcrConsumerOptions options)
        => Clamped(options.LobbySamplingMs, DefaultLobbyMs);

    /// <summary>
    /// Sampling interval while the match is starting.
    /// </summary>
    public static TimeSpan PreMatchSamplingRate(this OcrConsumerOptions options)
        => Clamped(options.PreMatchSamplingMs, DefaultPreMatchMs);

    /// <summary>
    /// Sampling interval while in the match.
    /// </summary>
    public static TimeSpan InMatchSamplingRate(this OcrConsumerOptions options)
        => Clamped(options.InMatchSamplingMs, DefaultInMatchMs);

    /// <summary>
    /// Sampling interval while the match is ending.
    /// </summary>
    public static TimeSpan PostMatchSamplingRate(this OcrConsumerOptions options)
        => Clamped(options.PostMatchSamplingMs, DefaultPostMatchMs);

    /// <summary>
    /// Coarse default used when no specific phase applies.
    /// </summary>
    public static TimeSpan DefaultSamplingRate(this OcrConsumerOptions options)
        => Clamped(options.DefaultSamplingMs, DefaultMs);
}
