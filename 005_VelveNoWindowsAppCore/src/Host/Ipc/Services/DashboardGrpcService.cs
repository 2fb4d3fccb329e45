/*
 * Serves read-only dashboard data over gRPC from the local match database: aggregate totals,
 * personal bests, daily trends and the most recent match. Each call opens its own DI scope,
 * resolves the DbContext factory and the agent gate, and passes the access check before reading.
 * The access check yields the caller's UserGuid, which is mapped to a local user row whose Id
 * filters every match query. Analysis summaries are joined to matches by MatchGuid in separate
 * queries. All failures other than RpcException are logged and rethrown as StatusCode.Internal. No
 * state is kept between calls beyond the injected scope factory and logger.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Data;
using DashboardService = VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DashboardService;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC dashboard read service over the local match database.
/// Identity: <see cref="LocalReadAccess.RequireAsync"/>. Read-only, no shared in-memory state.
/// </summary>
public sealed class DashboardGrpcService(
    IServiceScopeFactory scopeFactory,
    ILogger<DashboardGrpcService> logger) : DashboardService.DashboardServiceBase
{
    /// <summary>
    /// Both dependencies are checked here, so a missing registration fails at construction rather
    /// than on the first call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
    private readonly ILogger<DashboardGrpcService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Get aggregate stats for the dashboard.
    /// </summary>
    public override async Task<AggregateStatsResponse> GetAggregateStats(
        GetAggregateStatsRequest request,
        ServerCallContext ctx)
    {
        // A fresh scope per call keeps scoped services, such as the gate, tied to this request; it
        // is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var dbContextFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<LocalDbContext>>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // This runs inside the try block, so if it throws an RpcException the catch below
            // passes it through unchanged.
            var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);

            await using var db = await dbContextFactory.CreateDbContextAsync(ctx.CancellationToken);

            var userGuid = reader.UserGuid;
            var user = await db.Users
                .FirstOrDefaultAsync(u => u.UserGuid == userGuid, ctx.CancellationToken);

            // A caller with no local user row gets zeroed totals that still report subscription
            // status, rather than an error.
            if (user == null)
                return CreateEmptyStatsResponse(agentGate.HasValidEntitlements);

            // The weekly cutoff is applied on top of the time-range filter. With TimeRangeDays =
            // 3, the weekly counts only cover the last three days.
            var sevenDaysAgo = DateTime.UtcNow.AddDays(-7);
            var timeRangeStart = request.HasTimeRangeDays
                ? DateTime.UtcNow.AddDays(-request.TimeRangeDays)
                : DateTime.MinValue;

            // The user filter and the optional range filter are shared by the totals query and the
            // match-GUID list used for K/D below.
            var matchesQuery = db.Matches.AsNoTracking()
                .Where(m => m.LocalUserId == user.Id);
            if (request.HasTimeRangeDays)
                matchesQuery = matchesQuery.Where(m => m.StartTime >= timeRangeStart);

            // Grouping on a constant puts every filtered match into one group, so all totals come
            // back in a single query. With no matches there is no group, and SingleOrDefaultAsync
            // returns null.
            var aggregateQuery = matchesQuery
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    TotalMatches = g.Count(),
                    AnalyzedMatches = 0,
                    MatchesThisWeek = g.Count(m => m.StartTime >= sevenDaysAgo),
                    AnalysesThisWeek = 0,
                    WeeklyCaptureDurationMs = g.Where(m => m.StartTime >= sevenDaysAgo)
                        .Sum(m => (long?)m.DurationMs) ?? 0L,
                    TotalDurationMs = g.Sum(m => (long?)m.DurationMs) ?? 0L,
                    Wins = g.Count(m => m.MatchResult != null && m.MatchResult.ToLower() == "victory"),
                });
            // Null totals mean no matching rows. Each ?? below turns that into zero.
            var totals = await aggregateQuery.SingleOrDefaultAsync(ctx.CancellationToken);
            var totalMatches = totals?.TotalMatches ?? 0;
            var analyzedMatches = totals?.AnalyzedMatches ?? 0;
            var matchesThisWeek = totals?.MatchesThisWeek ?? 0;
            var analysesThisWeek = totals?.AnalysesThisWeek ?? 0;
            // Weekly capture hours - matches captured in the last 7 days
            var captureHoursThisWeek = (totals?.WeeklyCaptureDurationMs ?? 0) / 1000.0 / 3600.0;

            // Total play time (sum of recorded durations)
            var totalDurationMs = totals?.TotalDurationMs ?? 0L;
            // Milliseconds to hours. For example, 5,400,000 ms / 1000 / 3600 = 1.5 hours.
            var totalPlaytimeHours = totalDurationMs / 1000.0 / 3600.0;
            // Average session length
            var avgSessionMinutes = totalMatches > 0 ? (totalDurationMs / 1000.0 / 60.0) / totalMatches : 0.0;

            // Calculate win rate
            double? winRatePct = totalMatches > 0
                ? Math.Round((double)(totals?.Wins ?? 0) / totalMatches * 100, 1)
                : null;

            // Calculate avg K/D across all analyzed matches with valid kills/deaths
            double? avgKd = null;
            // K/D is computed only for entitled callers; for others AvgKd stays unset.
            if (agentGate.HasValidEntitlements)
            {
                // This reuses the filtered query, so K/D respects the same time range as the
                // totals.
                var matchGuids = await matchesQuery.Select(m => m.MatchGuid).ToListAsync(ctx.CancellationToken);
                if (matchGuids.Count > 0)
                {
                    // Only summaries with known kills and a positive death count contribute. This
                    // keeps the ratio below from dividing by zero.
                    var kdPairs = await db.AnalysisSummaries.AsNoTracking()
                        .Where(s => matchGuids.Contains(s.MatchGuid)
                            && s.Kills.HasValue && s.Deaths.HasValue && s.Deaths > 0)
                        .Select(s => new { s.Kills, s.Deaths })
                        .ToListAsync(ctx.CancellationToken);
                    if (kdPairs.Count > 0)
                    {
                        // This is pooled kills over pooled deaths, not a mean of per-match ratios.
                        // For matches at 10/5 and 2/4 it gives 12/9 = 1.33, where the mean would
                        // be 1.25.
                        var totalKills = kdPairs.Sum(d => d.Kills ?? 0);
                        var totalDeaths = kdPairs.Sum(d => d.Deaths ?? 0);
                        if (totalDeaths > 0)
                        {
                            avgKd = Math.Round((double)totalKills / totalDeaths, 2);
                        }
                    }
                }
            }

            // Get game breakdown - count matches per game
            var gameGroups = await db.Matches.AsNoTracking()
                .Where(m => m.LocalUserId == user.Id)
                .GroupBy(m => m.Game)
                .Select(g => new
                {
                    GameId = g.Key,
                    MatchCount = g.Count(),
                    TotalDurationMs = g.Sum(m => (long?)m.DurationMs) ?? 0L,
                    LastPlayed = g.Max(m => (DateTime?)m.StartTime),
                })
                .ToListAsync(ctx.CancellationToken);

            // FetchedAtUtc uses the round-trip "O" format.
            var response = new AggregateStatsResponse
            {
                TotalMatches = totalMatches,
                AnalyzedMatches = analyzedMatches,
                MatchesThisWeek = matchesThisWeek,
                AnalysesThisWeek = analysesThisWeek,
                CaptureHoursThisWeek = captureHoursThisWeek,
                TotalPlaytimeHours = totalPlaytimeHours,
                AvgSessionMinutes = avgSessionMinutes,
                HasActiveSubscription = agentGate.HasValidEntitlements,
                FetchedAtUtc = DateTime.UtcNow.ToString("O"),
            };

            // Win rate and K/D are assigned only when computed, so the client can tell "no data"
            // apart from zero.
            if (winRatePct.HasValue)
                response.WinRatePct = winRatePct.Value;
            if (avgKd.HasValue)
                response.AvgKd = avgKd.Value;

            // A game id missing from the display table shows its raw id as the name. A null id
            // becomes "unknown" with the name "Unknown Game".
            foreach (var group in gameGroups)
            {
                var breakdown = new GameBreakdownDto
                {
                    GameId = group.GameId ?? "unknown",
                    GameName = GameDisplayNames.GetValueOrDefault(group.GameId ?? "unknown", group.GameId ?? "Unknown Game"),
                    MatchCount = group.MatchCount,
                    PlaytimeHours = group.TotalDurationMs / 1000.0 / 3600.0,
                };
                // Stored times are compared with UtcNow elsewhere, so they are marked Utc here;
                // that makes the "O" string carry a Z suffix.
                if (group.LastPlayed.HasValue)
                    breakdown.LastPlayed = DateTime.SpecifyKind(group.LastPlayed.Value, DateTimeKind.Utc).ToString("O");
                response.GameBreakdown.Add(breakdown);
            }

            _logger.LogDebug(
                "Retrieved aggregate stats: {TotalMatches} matches, {AnalyzedMatches} analyzed for user {UserId}",
                totalMatches, analyzedMatches, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            // Bare rethrow keeps an existing gRPC status, and its stack, instead of wrapping it as
            // Internal.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get aggregate stats for user {UserId}", agentGate.UserId);
            // Any other failure, including cancellation and database errors, reaches the client as
            // Internal with the exception message attached.
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve aggregate stats: {ex.Message}"));
        }
    }

    /// <summary>
    /// Get personal bests for a user.
    /// </summary>
    public override async Task<PersonalBestsResponse> GetPersonalBests(
        GetPersonalBestsRequest request,
        ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContextFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<LocalDbContext>>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // Same scope, gate and user lookup as the other calls. On an unknown user, an empty
            // response is returned with no bests set.
            var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);

            await using var db = await dbContextFactory.CreateDbContextAsync(ctx.CancellationToken);

            var userGuid = reader.UserGuid;
            var user = await db.Users
                .FirstOrDefaultAsync(u => u.UserGuid == userGuid, ctx.CancellationToken);

            if (user == null)
                return new PersonalBestsResponse();

            // Without a range, DateTime.MinValue is computed but never applied, because the filter
            // below is also guarded by HasTimeRangeDays.
            var timeRangeStart = request.HasTimeRangeDays
                ? DateTime.UtcNow.AddDays(-request.TimeRangeDays)
                : DateTime.MinValue;

            var matchesQuery = db.Matches.AsNoTracking()
                .Where(m => m.LocalUserId == user.Id);

            if (request.HasTimeRangeDays)
                matchesQuery = matchesQuery.Where(m => m.StartTime >= timeRangeStart);

            // The game filter is an exact, case-sensitive comparison, as far as the database
            // collation makes it so.
            if (request.HasGameFilter)
                matchesQuery = matchesQuery.Where(m => m.Game == request.GameFilter);

            // Match GUIDs are loaded first and passed to Contains, which becomes an IN list in the
            // summaries query.
            var matchGuids = await matchesQuery.Select(m => m.MatchGuid).ToListAsync(ctx.CancellationToken);
            if (matchGuids.Count == 0)
                return new PersonalBestsResponse();

            // Summaries are loaded whole and ranked in memory with MaxBy.
            var summaries = await db.AnalysisSummaries.AsNoTracking()
                .Where(s => matchGuids.Contains(s.MatchGuid))
                .ToListAsync(ctx.CancellationToken);

            var response = new PersonalBestsResponse();

            // Highest accuracy
            var bestAccuracy = summaries
                .Where(s => s.AccuracyPct.HasValue)
                .MaxBy(s => s.AccuracyPct);
            // MaxBy returns null when no summary has accuracy, leaving both accuracy fields unset.
            // On ties, the first summary met wins.
            if (bestAccuracy != null)
            {
                response.BestAccuracyPct = (double)bestAccuracy.AccuracyPct!.Value;
                response.BestAccuracyMatchGuid = bestAccuracy.MatchGuid.ToString();
            }

            // Highest K/D
            var bestKd = summaries
                .Where(s => s.Kills.HasValue && s.Deaths.HasValue && s.Deaths > 0)
                .MaxBy(s => (double)s.Kills!.Value / s.Deaths!.Value);
            if (bestKd != null)
            {
                // The ratio is recomputed from the chosen summary and rounded to two decimals, so
                // 7/3 reports 2.33.
                response.HighestKd = Math.Round((double)bestKd.Kills!.Value / bestKd.Deaths!.Value, 2);
                response.HighestKdMatchGuid = bestKd.MatchGuid.ToString();
            }

            _logger.LogDebug("Retrieved personal bests for user {UserId}", agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get personal bests for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve personal bests: {ex.Message}"));
        }
    }

    /// <summary>
    /// Get daily trend points for the dashboard.
    /// </summary>
    public override async Task<DashboardTrendsResponse> GetTrends(
        GetDashboardTrendsRequest request,
        ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContextFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<LocalDbContext>>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // Same access check and user lookup as the other calls. An unknown user gets a
            // response with no data points.
            var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);

            await using var db = await dbContextFactory.CreateDbContextAsync(ctx.CancellationToken);

            var userGuid = reader.UserGuid;
            var user = await db.Users
                .FirstOrDefaultAsync(u => u.UserGuid == userGuid, ctx.CancellationToken);

            if (user == null)
                return new DashboardTrendsResponse();

            // The start is midnight UTC today minus Days, so Days = 7 covers today plus the seven
            // previous calendar days, and Days = 0 covers today only.
            var startDate = DateTime.UtcNow.Date.AddDays(-request.Days);

            var matchesQuery = db.Matches.AsNoTracking()
                .Where(m => m.LocalUserId == user.Id && m.StartTime >= startDate);

            if (request.HasGameFilter)
                matchesQuery = matchesQuery.Where(m => m.Game == request.GameFilter);

            // All matching rows are loaded into memory, because grouping by calendar date happens
            // client-side.
            var matches = await matchesQuery.ToListAsync(ctx.CancellationToken);
            var matchGuids = matches.Select(m => m.MatchGuid).ToList();

            // Summaries are keyed by MatchGuid. A duplicate GUID in the summaries makes
            // ToDictionaryAsync throw, which surfaces as Internal.
            var summariesDict = await db.AnalysisSummaries.AsNoTracking()
                .Where(s => matchGuids.Contains(s.MatchGuid))
                .ToDictionaryAsync(s => s.MatchGuid, ctx.CancellationToken);

            // Grouping is by the UTC date of StartTime, ordered oldest first. Days with no matches
            // produce no point at all, rather than a zero point.
            var dailyGroups = matches
                .GroupBy(m => m.StartTime.Date)
                .OrderBy(g => g.Key)
                .ToList();

            var response = new DashboardTrendsResponse();

            foreach (var day in dailyGroups)
            {
                var dayMatches = day.ToList();
                // Matches without a summary count toward match count, playtime and win rate, but
                // not toward K/D or accuracy.
                var daySummaries = dayMatches
                    .Where(m => summariesDict.ContainsKey(m.MatchGuid))
                    .Select(m => summariesDict[m.MatchGuid])
                    .ToList();

                var point = new DashboardTrendPointDto
                {
                    Date = day.Key.ToString("yyyy-MM-dd"),
                    MatchCount = dayMatches.Count,
                };

                var playtimeMs = dayMatches.Sum(m => m.DurationMs ?? 0);
                // Divides milliseconds by 60,000 to get minutes; for example, 1,800,000 ms gives
                // 30.
                point.PlaytimeMinutes = playtimeMs / 60000;

                // Result matching is case-insensitive against "victory". For example, 3 wins in 7
                // matches gives a 42.9 win rate.
                var wins = dayMatches.Count(m => m.MatchResult?.ToLower() == "victory");
                if (dayMatches.Count > 0)
                    point.WinRatePct = Math.Round((double)wins / dayMatches.Count * 100, 1);

                // The day's K/D is set only when at least one summary has a positive death count.
                // It then sums the kills and deaths of every summary that day.
                if (daySummaries.Any(s => s.Kills.HasValue && s.Deaths.HasValue && s.Deaths > 0))
                {
                    var kills = daySummaries.Sum(s => s.Kills ?? 0);
                    var deaths = daySummaries.Sum(s => s.Deaths ?? 0);
                    if (deaths > 0)
                        point.KdRatio = Math.Round((double)kills / deaths, 2);
                }

                // Day accuracy is the plain mean of the available percentages, rounded to one
                // decimal. For example, 40 and 45 give 42.5.
                var withAccuracy = daySummaries.Where(s => s.AccuracyPct.HasValue).ToList();
                if (withAccuracy.Count > 0)
                    point.AccuracyPct = Math.Round((double)withAccuracy.Average(s => s.AccuracyPct!.Value), 1);

                response.DataPoints.Add(point);
            }

            _logger.LogDebug(
                "Retrieved {Days} days of trends ({PointCount} data points) for user {UserId}",
                request.Days, response.DataPoints.Count, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get trends for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve trends: {ex.Message}"));
        }
    }

    /// <summary>
    /// Get the most recent match for the user.
    /// </summary>
    public override async Task<RecentMatchResponse> GetRecentMatch(
        Empty request,
        ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContextFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<LocalDbContext>>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        // The normalizer is resolved only by this call, to turn stored map and mode values into
        // display names.
        var metadataNormalizer = scope.ServiceProvider.GetRequiredService<IGameMetadataNormalizer>();

        try
        {
            var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);

            await using var db = await dbContextFactory.CreateDbContextAsync(ctx.CancellationToken);

            var userGuid = reader.UserGuid;
            var user = await db.Users
                .FirstOrDefaultAsync(u => u.UserGuid == userGuid, ctx.CancellationToken);

            if (user == null)
                return new RecentMatchResponse { HasMatch = false };

            // Newest by StartTime. Without a tiebreaker, the choice between matches sharing a
            // start time is left to the database.
            var match = await db.Matches.AsNoTracking()
                .Where(m => m.LocalUserId == user.Id)
                .OrderByDescending(m => m.StartTime)
                .FirstOrDefaultAsync(ctx.CancellationToken);

            if (match == null)
                return new RecentMatchResponse { HasMatch = false };

            var gameId = match.Game;
            // With no game id the raw stored values are shown, and null becomes an empty string;
            // otherwise the normalizer is asked for display names.
            var mapDisplayName = string.IsNullOrEmpty(gameId)
                ? match.MapName ?? string.Empty
                : await metadataNormalizer.GetMapDisplayNameAsync(gameId, match.MapName, ctx.CancellationToken);
            var modeDisplayName = string.IsNullOrEmpty(gameId)
                ? match.GameMode ?? string.Empty
                : await metadataNormalizer.GetModeDisplayNameAsync(gameId, match.GameMode, match.ModeVariant, ctx.CancellationToken);

            // Null text fields become empty strings and a null duration becomes 0. AnalysisLevel
            // is always "none" in this response.
            var response = new RecentMatchResponse
            {
                HasMatch = true,
                MatchGuid = match.MatchGuid.ToString(),
                Game = match.Game ?? "",
                MapName = mapDisplayName,
                GameMode = modeDisplayName,
                MatchResult = match.MatchResult ?? "",
                StartTime = DateTime.SpecifyKind(match.StartTime, DateTimeKind.Utc).ToString("O"),
                DurationMs = match.DurationMs ?? 0,
                MatchType = match.LobbyType ?? "",
                AnalysisLevel = "none",
            };

            // At most one summary is read. Kills, deaths and assists are copied only when each is
            // present, leaving absent ones unset.
            var summary = await db.AnalysisSummaries.AsNoTracking()
                .Where(s => s.MatchGuid == match.MatchGuid)
                .FirstOrDefaultAsync(ctx.CancellationToken);

            if (summary != null)
            {
                if (summary.Kills.HasValue)
                    response.Kills = summary.Kills.Value;
                if (summary.Deaths.HasValue)
                    response.Deaths = summary.Deaths.Value;
                if (summary.Assists.HasValue)
                    response.Assists = summary.Assists.Value;
            }

            _logger.LogDebug(
                "Retrieved recent match {MatchGuid} for user {UserId}",
                match.MatchGuid, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get recent match for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve recent match: {ex.Message}"));
        }
    }

    /// <summary>
    /// Zeroed aggregates for a caller with no local user row. Win rate, K/D and the game breakdown
    /// are left empty, while subscription status is still reported.
    /// </summary>
    private static AggregateStatsResponse CreateEmptyStatsResponse(bool hasSubscription)
    {
        return new AggregateStatsResponse
        {
            TotalMatches = 0,
            AnalyzedMatches = 0,
            MatchesThisWeek = 0,
            AnalysesThisWeek = 0,
            CaptureHoursThisWeek = 0,
            TotalPlaytimeHours = 0,
            AvgSessionMinutes = 0,
            HasActiveSubscription = hasSubscription,
            FetchedAtUtc = DateTime.UtcNow.ToString("O"),
        };
    }

    /// <summary>
    /// Display names for known game ids; any other id is shown as the raw id by GetAggregateStats.
    /// </summary>
    private static readonly Dictionary<string, string> GameDisplayNames = new()
    {
        { "cod-bo6", "Call of Duty: Black Ops 6" },
        { "cod-bo7", "Call of Duty: Black Ops 7" },
        { "cod-mw4", "Call of Duty: Modern Warfare 4" },
        { "cod-wz", "Call of Duty: Warzone" },
        { "valorant", "Valorant" },
        { "cs2", "Counter-Strike 2" },
    };
}
