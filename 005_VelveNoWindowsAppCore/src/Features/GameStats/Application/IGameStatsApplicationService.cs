using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.Models.DTO.Coaching;
using VelveNo.Models.DTO.GameStats;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
// The IPC contracts hold messages of the same names; these are the API's.
using EngagementDto = VelveNo.Models.DTO.GameStats.EngagementDto;
using MapStatsDto = VelveNo.Models.DTO.GameStats.MapStatsDto;
using MatchReviewDto = VelveNo.Models.DTO.Coaching.MatchReviewDto;
using MatchSummaryDto = VelveNo.Models.DTO.GameStats.MatchSummaryDto;
using ModeStatsDto = VelveNo.Models.DTO.GameStats.ModeStatsDto;
using TrendDataPointDto = VelveNo.Models.DTO.GameStats.TrendDataPointDto;
using WeaponCoverageDto = VelveNo.Models.DTO.GameStats.WeaponCoverageDto;
using WeaponStatsDto = VelveNo.Models.DTO.GameStats.WeaponStatsDto;

namespace VelveNo.WindowsApp.Core.Features.GameStats.Application;

/// <summary>
/// Application-layer contract for the Game Stats surface. Decouples the Views layer from the concrete HTTP
/// implementation.
/// </summary>
public interface IGameStatsApplicationService
{
    /// <summary>
    /// No nullable marker here, unlike the review call, so callers expect a match summary rather
    /// than null.
    /// </summary>
    Task<MatchSummaryDto> GetMatchDetailAsync(
        string gameId,
        string matchGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Per-match Review page payload. Returns null when the match has no review data.
    /// </summary>
    Task<MatchReviewDto?> GetMatchReviewAsync(
        string gameId,
        string matchGuid,
        CancellationToken ct = default);

    /// <summary>
    /// All engagements for a match.
    /// </summary>
    Task<List<EngagementDto>> GetEngagementsAsync(
        string gameId,
        string matchGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Weapon stats for the caller, optionally sliced to a single lobby via
    /// <paramref name="lobbyFilter"/>.
    /// </summary>
    Task<List<WeaponStatsDto>> GetWeaponStatsAsync(
        string gameId,
        string? lobbyFilter = null,
        CancellationToken ct = default);

    /// <summary>
    /// Weapon coverage stat for the caller, optionally sliced to a single lobby.
    /// </summary>
    Task<WeaponCoverageDto> GetWeaponCoverageAsync(
        string gameId,
        string? lobbyFilter = null,
        CancellationToken ct = default);

    /// <summary>
    /// Map stats. Same lobby-filter semantics as <see cref="GetWeaponStatsAsync"/>.
    /// </summary>
    Task<List<MapStatsDto>> GetMapStatsAsync(
        string gameId,
        string? lobbyFilter = null,
        CancellationToken ct = default);

    /// <summary>
    /// Mode stats. Same lobby-filter semantics as <see cref="GetWeaponStatsAsync"/>.
    /// </summary>
    Task<List<ModeStatsDto>> GetModeStatsAsync(
        string gameId,
        string? lobbyFilter = null,
        CancellationToken ct = default);

    /// <summary>
    /// Practice Mode private-match counter for the scope given by <paramref name="stats"/>.
    /// </summary>
    Task<int?> GetPracticePrivateMatchesAsync(
        string gameId,
        string stats,
        CancellationToken ct = default);

    /// <summary>
    /// Trend data points over the last <paramref name="days"/> days, optionally sliced to a
    /// single lobby.
    /// </summary>
    Task<List<TrendDataPointDto>> GetTrendsAsync(
        string gameId,
        int days = 30,
        string? lobbyFilter = null,
        CancellationToken ct = default);

    /// <summary>
    /// Manual "Re-run analysis" trigger for a single match.
    /// </summary>
    Task<TriggerMatchAnalysisResponse> TriggerMatchAnalysisAsync(
        string gameId,
        string matchGuid,
        CancellationToken ct = default);

    /// <summary>
    /// Bulk analysis trigger for the supplied candidate list.
    /// </summary>
    Task<AnalysisBatchResponse> TriggerMatchAnalysisBatchAsync(
        AnalysisBatchRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the locally-discovered recording state per match guid.
    /// </summary>
    Task<System.Collections.Generic.IReadOnlyDictionary<string, string>> GetLocalRecordingStatesAsync(
        System.Collections.Generic.IReadOnlyCollection<string> matchGuids,
        CancellationToken ct = default);

    // ----- Local match list -----

    /// <summary>
    /// Lists the caller's scanned matches, up to <paramref name="limit"/> rows.
    /// </summary>
    Task<LocalMatchList> ListLocalMatchesAsync(
        int? localUserId,
        string gameId,
        int limit,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the local recording path per match guid. Defaults to an empty map.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetLocalRecordingPathsAsync(
        IReadOnlyCollection<string> matchGuids,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());
}

// ----- Local match list result types -----

/// <summary>
/// One row of the local match list.
/// </summary>
/// <param name="PrivateMatchClass">Practice Mode label for the match, or null when none applies.</param>
public sealed record LocalMatchListItem(
    System.Guid MatchGuid,
    System.DateTime StartTimeUtc,
    int? DurationMs,
    string? LobbyType,
    string? MapName,
    string? Mode,
    string? ModeId,
    string? Result,
    string? Score,
    int? StartingSr,
    int? EndingSr,
    bool HasLocalVideo,
    string? PrivateMatchClass = null);

/// <summary>
/// Local match list result: the (limited) rows plus un-limited counters.
/// </summary>
public sealed record LocalMatchList(
    IReadOnlyList<LocalMatchListItem> Matches,
    int LocalTotal,
    int UnsyncedTotal)
{
    /// <summary>
    /// Default row cap for <c>ListLocalMatchesAsync</c>.
    /// </summary>
    public const int DefaultLimit = 200;

    /// <summary>
    /// One shared instance with no rows and zero counters, usable as a ready result when there is
    /// nothing to list.
    /// </summary>
    public static LocalMatchList Empty { get; } = new(Array.Empty<LocalMatchListItem>(), 0, 0);
}

/// <summary>
/// Client-side progress tick during a match-media restore download.
/// </summary>
public sealed record MediaRestoreProgress(long BytesDone, long BytesTotal);

/// <summary>
/// Resolved outcome of a match-media restore. A failure is conveyed by Success = false with the
/// typed <see cref="ErrorCode"/>.
/// </summary>
public sealed record MediaRestoreOutcome(bool Success, int RestoredFiles, string? ErrorCode);
