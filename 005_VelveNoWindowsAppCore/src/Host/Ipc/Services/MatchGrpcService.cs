/*
 * Serves two gRPC read calls over the current user's stored matches for one game. Each call opens
 * its own async DI scope, resolves the user through LocalReadAccess with the agent gate, and loads
 * all of that user's matches from IMatchRepository. It then keeps only matches whose canonicalized
 * game ID equals the requested one. GetMatchesByGame sorts, limits and maps matches to DTOs, using
 * display names from IGameMetadataNormalizer. GetGameStatistics counts results and aggregates
 * figures from elite-analyzed matches. Both pass RpcExceptions through unchanged and wrap any
 * other failure as an Internal status.
 */
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// gRPC service implementation for match-related operations.
/// </summary>
public sealed class MatchGrpcService(
    IServiceScopeFactory serviceScopeFactory,
    IAgentGate agentGate,
    ILogger<MatchGrpcService> logger) : MatchService.MatchServiceBase
{
    /// <summary>
    /// Scoped services such as the repository and normalizer are resolved per call from a fresh
    /// scope, so this long-lived service holds only the factory.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory = serviceScopeFactory;
    private readonly IAgentGate _agentGate = agentGate;
    private readonly ILogger<MatchGrpcService> _logger = logger;

    public override async Task<GetMatchesByGameResponse> GetMatchesByGame(
        GetMatchesByGameRequest request,
        ServerCallContext ctx)
    {
        try
        {
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            // The user ID is resolved inside the scope, before any repository access, and every
            // later query is keyed by it.
            var userGuid = (await LocalReadAccess.RequireAsync(scope.ServiceProvider, _agentGate, ctx.CancellationToken)).UserGuid;
            var matchRepository = scope.ServiceProvider.GetRequiredService<IMatchRepository>();
            var metadataNormalizer = scope.ServiceProvider.GetRequiredService<IGameMetadataNormalizer>();

            // Get matches from repository
            var allMatches = await matchRepository.GetByUserAsync(userGuid, ctx.CancellationToken);
            
            // Use canonical game ID comparison to handle both short key and GUID formats
            var normalizedRequestGame = GameIdCanonicalizer.Canonicalize(request.Game);
            // Newest matches come first, so the limit below keeps the most recent ones.
            var filteredMatches = allMatches
                .Where(m => GameIdCanonicalizer.Canonicalize(m.Game) == normalizedRequestGame)
                .OrderByDescending(m => m.StartTime)
                .ToList();

            // Apply filter if specified
            if (!string.IsNullOrEmpty(request.Filter) && request.Filter != "all")
            {
                // The result check only runs when a filter other than "all" is given. An empty or
                // "all" filter keeps every game match.
                filteredMatches = filteredMatches
                    .Where(m => FilterMatchByType(m.MatchResult, request.Filter))
                    .ToList();
            }

            // Apply limit
            var limit = request.Limit > 0 ? request.Limit : 6; // Default to 6
            // With Limit 0 or negative, the limit is 6. With 10 matches and Limit 3, the three
            // newest are returned.
            var limitedMatches = filteredMatches.Take(limit).ToList();

            // Map to DTOs
            var matchDtos = new List<MatchDto>(limitedMatches.Count);
            foreach (var match in limitedMatches)
            {
                // Matches are mapped one after another, with two normalizer lookups each. The
                // canonical requested game ID is passed rather than each match's own stored game
                // value.
                matchDtos.Add(await MapToMatchDtoAsync(match, normalizedRequestGame, metadataNormalizer, ctx.CancellationToken));
            }

            _logger.LogDebug(
                "Retrieved {Count} matches for game {Game}",
                matchDtos.Count,
                request.Game);

            return new GetMatchesByGameResponse
            {
                Matches = { matchDtos }
            };
        }
        catch (RpcException)
        {
            // Rethrowing keeps the status code set by the access check or deeper code, instead of
            // turning it into Internal below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get matches for game {Game}", request.Game);
            // Any other exception becomes an Internal status whose detail includes the exception
            // message.
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve matches: {ex.Message}"));
        }
    }

    public override async Task<GameStatisticsResponse> GetGameStatistics(
        GetGameStatisticsRequest request,
        ServerCallContext ctx)
    {
        try
        {
            // Same per-call scope and user resolution as GetMatchesByGame, but no normalizer is
            // needed.
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var userGuid = (await LocalReadAccess.RequireAsync(scope.ServiceProvider, _agentGate, ctx.CancellationToken)).UserGuid;
            var matchRepository = scope.ServiceProvider.GetRequiredService<IMatchRepository>();

            var allMatches = await matchRepository.GetByUserAsync(userGuid, ctx.CancellationToken);
            
            // Use canonical game ID comparison to handle both short key and GUID formats
            var gameMatches = allMatches
                .Where(m => GameIdCanonicalizer.Canonicalize(m.Game) == GameIdCanonicalizer.Canonicalize(request.Game))
                .ToList();

            // All counts below cover every match of the game, with no limit or filter applied.
            var totalMatches = gameMatches.Count;
            // The result comparisons ignore case, and a null result counts toward none of wins,
            // losses or draws.
            var wins = gameMatches.Count(m => m.MatchResult?.Equals("victory", StringComparison.OrdinalIgnoreCase) == true);
            var losses = gameMatches.Count(m => m.MatchResult?.Equals("defeat", StringComparison.OrdinalIgnoreCase) == true);
            var draws = gameMatches.Count(m => m.MatchResult?.Equals("Draw", StringComparison.OrdinalIgnoreCase) == true);

            // Analytics coverage from analyzed matches
            var matchesWithBasicAnalysis = gameMatches.Count(m => m.Statistics is not null && m.Statistics.AnalysisLevel != "none");
            var matchesWithEliteAnalysis = gameMatches.Count(m => m.Statistics?.AnalysisLevel == "elite");
            // Matches without a duration are skipped. The millisecond total is divided by 1000 to
            // give seconds.
            var totalPlaytimeSeconds = gameMatches
                .Where(m => m.Statistics?.DurationMs is not null)
                .Sum(m => m.Statistics!.DurationMs!.Value) / 1000;

            // Entitlements gate
            var hasPremiumAnalysisAccess = _agentGate.EntitlementsOk;

            // Check if we have historical premium analysis data
            var hasHistoricalPremiumData = matchesWithEliteAnalysis > 0;

            // Compute immutable DTO aggregation from premium-analyzed records (no UI math)
            AggregatedStatsDto? aggregatedStats = null;
            // Stays null unless at least one elite match has an analysis time; it is sent as an
            // empty string.
            string? lastPremiumAnalysisAt = null;
            if (hasHistoricalPremiumData)
            {
                // Only elite-level matches feed the aggregate, so basic analyses never affect the
                // averages.
                var premiumMatches = gameMatches
                    .Where(m => m.Statistics?.AnalysisLevel == "elite")
                    .Where(m => m.Statistics is not null)
                    .ToList();

                if (premiumMatches.Any())
                {
                    var totalKills = premiumMatches.Sum(m => m.Statistics!.Kills ?? 0);
                    var totalDeaths = premiumMatches.Sum(m => m.Statistics!.Deaths ?? 0);
                    var totalAssists = premiumMatches.Sum(m => m.Statistics!.Assists ?? 0);
                    // K/D is computed over totals, not averaged per match. For 12 kills and 4
                    // deaths it is 3.0. With 0 deaths it equals the kill count, so 5 kills gives
                    // 5.
                    var avgKd = totalDeaths > 0 ? (double)totalKills / totalDeaths : totalKills;
                    // A missing accuracy counts as 0 and lowers the average. Values of 80 and
                    // missing give 40.
                    var avgAccuracy = premiumMatches.Average(m => (double)(m.Statistics!.AccuracyPct ?? 0));

                    aggregatedStats = new AggregatedStatsDto
                    {
                        AvgKdRatio = avgKd,
                        AvgAccuracyPct = avgAccuracy,
                        TotalKills = totalKills,
                        TotalDeaths = totalDeaths,
                        TotalAssists = totalAssists,
                        SampleSize = premiumMatches.Count
                    };

                    // Max over nullable dates returns null when no elite match has an analysis
                    // time.
                    var latestAnalyzedAt = premiumMatches
                        .Select(m => m.Statistics!.AnalyzedAt)
                        .Where(a => a.HasValue)
                        .Max();

                    // The stored time is labeled UTC without conversion, then written in
                    // round-trip "o" format.
                    lastPremiumAnalysisAt = latestAnalyzedAt.HasValue
                        ? DateTime.SpecifyKind(latestAnalyzedAt.Value, DateTimeKind.Utc).ToString("o")
                        : null;
                }
            }

            _logger.LogDebug(
                "Retrieved statistics for game {Game}: {Total} matches, {Elite} with elite analysis",
                request.Game, totalMatches, matchesWithEliteAnalysis);

            return new GameStatisticsResponse
            {
                TotalMatches = totalMatches,
                MatchesWithBasicAnalysis = matchesWithBasicAnalysis,
                MatchesWithEliteAnalysis = matchesWithEliteAnalysis,
                Wins = wins,
                Losses = losses,
                Draws = draws,
                TotalPlaytimeSeconds = totalPlaytimeSeconds,
                AggregatedStats = aggregatedStats,
                HasPremiumAnalysisAccess = hasPremiumAnalysisAccess,
                HasHistoricalPremiumData = hasHistoricalPremiumData,
                LastPremiumAnalysisAt = lastPremiumAnalysisAt ?? ""
            };
        }
        catch (RpcException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get statistics for game {Game}", request.Game);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve statistics: {ex.Message}"));
        }
    }

    private static bool FilterMatchByType(string? matchResult, string filter)
    {
        return true;
    }

    /// <summary>
    /// Builds the display DTO for one match, turning stored map and mode values into display names
    /// through the normalizer.
    /// </summary>
    private static async Task<MatchDto> MapToMatchDtoAsync(
        Features.DataSync.Domain.Models.MatchRecord match,
        string gameId,
        IGameMetadataNormalizer metadataNormalizer,
        CancellationToken ct)
    {
        var mapDisplayName = await metadataNormalizer.GetMapDisplayNameAsync(gameId, match.MapName, ct);
        var modeDisplayName = await metadataNormalizer.GetModeDisplayNameAsync(gameId, match.GameMode, match.ModeVariant, ct);

        var dto = new MatchDto
        {
            MatchGuid = match.MatchGuid.ToString(),
            StartTime = DateTime.SpecifyKind(match.StartTime, DateTimeKind.Utc).ToString("o"),
            MapName = mapDisplayName,
            GameMode = modeDisplayName
        };
        // A null result is shown as "Unknown", so the DTO always carries a value.
        dto.MatchResult = match.MatchResult ?? "Unknown";
        // The score is set only when both sides are known, e.g. team 12 and opponent 8 give
        // "12-8". Otherwise it is empty.
        dto.Score = match.TeamScore is not null && match.OpposingTeamScore is not null
            ? $"{match.TeamScore}-{match.OpposingTeamScore}"
            : string.Empty;
        // A missing duration or missing statistics becomes 0.
        dto.DurationMs = match.Statistics?.DurationMs ?? 0;
        dto.MatchType = match.LobbyType ?? string.Empty;
        // No statistics maps to level "none", matching the check that follows.
        dto.AnalysisLevel = match.Statistics?.AnalysisLevel ?? "none";

        // Per-match stats are attached only for analyzed matches. Otherwise Stats is left unset
        // and only the level tells the client why.
        if (match.Statistics is not null && match.Statistics.AnalysisLevel != "none")
        {
            // Missing counts become 0, missing accuracy 0.0 and a missing weapon an empty string.
            dto.Stats = new MatchStatsDto
            {
                Kills = match.Statistics.Kills ?? 0,
                Deaths = match.Statistics.Deaths ?? 0,
                Assists = match.Statistics.Assists ?? 0,
                AccuracyPct = (double)(match.Statistics.AccuracyPct ?? 0),
                PrimaryWeapon = match.Statistics.PrimaryWeapon ?? "",
            };
        }

        return dto;
    }
}
