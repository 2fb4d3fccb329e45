/*
 * Exposes game statistics over gRPC. Each handler opens a dependency-injection scope and resolves
 * an access gate plus the service it needs. It checks access, validates the game id (and usually
 * the match GUID), awaits the service, and translates the result into generated protobuf messages.
 * In most handlers an RpcException passes through with its own status, while any other failure is
 * logged and rewrapped as Internal. The Map* helpers mostly follow one rule: a null service value
 * leaves the matching optional wire field unset, so a client can tell "unknown" from zero, and a
 * required string falls back to empty. Only the injected scope factory and logger are held between
 * calls.
 */
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.GameStats;
using VelveNo.WindowsApp.Core.Features.GameStats.Application;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// Keeps no per-call state in fields. Each handler builds its own scope, so the scoped gate and
/// application service live only for that one call and are disposed when it returns.
/// </summary>
public sealed class GameStatsGrpcService : GameStatsService.GameStatsServiceBase
{
    /// <summary>
    /// Substituted when the request carries a null or empty game. It still goes through the same
    /// IsGameId check as a caller-supplied id, so it must be a value that check accepts.
    /// </summary>
    private const string DefaultGameId = "cod-bo7";
    /// <summary>
    /// Lets handlers create a fresh scope per call instead of taking scoped services through the
    /// constructor.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<GameStatsGrpcService> _logger;

    public GameStatsGrpcService(
        IServiceScopeFactory scopeFactory,
        ILogger<GameStatsGrpcService> logger)
    {
        // Null guards make a misconfigured container fail at construction rather than on the first
        // RPC.
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Only null and "" are replaced by the default. A whitespace-only game such as " " is passed
    /// on to IsGameId unchanged. The InvalidArgument thrown here is an RpcException, so the
    /// handlers' RpcException catch rethrows it and the caller sees InvalidArgument rather than
    /// Internal.
    /// </summary>
    private static string ResolveGame(string? game)
    {
        var resolved = string.IsNullOrEmpty(game) ? DefaultGameId : game;
        if (!GameStatsApplicationService.IsGameId(resolved))
            throw new RpcException(new Status(StatusCode.InvalidArgument, "game is not a game id"));
        return resolved;
    }

    // An empty-after-filter result is only ambiguous when the caller asked for
    // the default "all" cut — a nonempty lobby_filter (e.g. "Public") may
    // legitimately match zero rows.
    internal static bool EmptyAllLobbies(string lobbyFilter, IEnumerable<string> rowNames) =>
        (string.IsNullOrWhiteSpace(lobbyFilter) ||
         lobbyFilter.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
        && rowNames.All(string.IsNullOrWhiteSpace);

    /// <summary>
    /// Only a well-formed GUID is accepted; it is normalised to "D" form.
    /// </summary>
    private static string RequireMatchGuid(string matchGuid)
    {
        // Guid.TryParse accepts several layouts, such as braces, parentheses, or 32 hex digits
        // with no hyphens. A null or unparseable value fails and is reported as InvalidArgument.
        if (!Guid.TryParse(matchGuid, out var guid))
            throw new RpcException(new Status(StatusCode.InvalidArgument, "match_guid is not a GUID"));
        // The "D" form is 36 lowercase characters with hyphens. For example,
        // "00112233445566778899AABBCCDDEEFF" becomes "00112233-4455-6677-8899-aabbccddeeff", so
        // the service always receives one canonical spelling.
        return guid.ToString("D");
    }

    /// <summary>
    /// The order is: log, access check, argument validation, lookup, then mapping. ResolveGame and
    /// RequireMatchGuid run as call arguments after the access check, so a caller that fails access
    /// never gets an argument error. The game is validated before the GUID.
    /// </summary>
    public override async Task<MatchSummaryDto> GetMatchDetail(GetMatchDetailRequest request, ServerCallContext ctx)
    {
        // The using declaration keeps the scope, and the services resolved from it, alive across
        // every await below until the method returns.
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // The null-conditional keeps this log line from throwing on a null request and prints
            // "(null)" instead.
            _logger.LogInformation("GetMatchDetail called with MatchGuid: '{MatchGuid}'", request?.MatchGuid ?? "(null)");

            // If this check throws an RpcException, the catch below passes it on unchanged. Any
            // other exception it throws is reported as Internal.
            await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);

            // A bad game id short-circuits before the GUID is parsed, so a request with both wrong
            // reports only the game error.
            var result = await applicationService.GetMatchDetailAsync(
                ResolveGame(request.Game),
                RequireMatchGuid(request.MatchGuid),
                ctx.CancellationToken);

            // A null result means the lookup found nothing. The NotFound text quotes the GUID
            // exactly as the caller sent it, not the normalised "D" form.
            if (result is null)
                throw new RpcException(new Status(StatusCode.NotFound, $"Match {request.MatchGuid} not found"));

            _logger.LogDebug("Retrieved match detail for match {MatchGuid}, user {UserId}",
                request.MatchGuid, agentGate.UserId);

            // The mapper may log and drop malformed insight entries, but it returns a message
            // whenever it completes.
            return MapMatchSummaryDto(result);
        }
        catch (RpcException)
        {
            // Rethrown as-is so the caller can tell NotFound and
            // InvalidArgument apart from Internal.
            throw;
        }
        catch (Exception ex)
        {
            // The exception is logged with its stack trace, and only its message is copied into
            // the Internal status sent to the client.
            _logger.LogError(ex, "Failed to get match detail for match {MatchGuid}", request.MatchGuid);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to retrieve match detail: {ex.Message}"));
        }
    }

    /// <summary>
    /// Follows the same path as GetMatchDetail, including reuse of the GetMatchDetailRequest
    /// message, but without the entry log. The result goes through the match-review mapper instead.
    /// </summary>
    public override async Task<MatchReviewDto> GetMatchReview(GetMatchDetailRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // The access check runs before the game and GUID are validated, matching
            // GetMatchDetail.
            await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);

            var result = await applicationService.GetMatchReviewAsync(
                ResolveGame(request.Game),
                RequireMatchGuid(request.MatchGuid),
                ctx.CancellationToken);

            // A null review for a valid GUID becomes NotFound, which the RpcException catch keeps
            // distinct from Internal.
            if (result is null)
                throw new RpcException(
                    new Status(StatusCode.NotFound, $"Match {request.MatchGuid} not found"));

            // The mapper fills every always-present section even when the service left it null.
            return MapMatchReviewDto(result);
        }
        catch (RpcException)
        {
            // Rethrown as-is so NotFound does not surface as Internal.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get match review for match {MatchGuid}", request.MatchGuid);
            throw new RpcException(new Status(StatusCode.Internal,
                $"Failed to retrieve match review: {ex.Message}"));
        }
    }

    /// <summary>
    /// Here the gate is read directly instead of going through the local-access helper.
    /// Authentication is checked first, then entitlement, so a caller who is both unauthenticated
    /// and unentitled gets Unauthenticated.
    /// </summary>
    public override async Task<EngagementsResponse> GetEngagements(GetEngagementsRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            // Authenticated with an empty or null user id is treated the same as not
            // authenticated.
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            // An authenticated caller without entitlements is refused with PermissionDenied before
            // any game or GUID validation happens.
            if (!agentGate.EntitlementsOk)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Premium subscription required"));

            var result = await applicationService.GetEngagementsAsync(
                ResolveGame(request.Game),
                RequireMatchGuid(request.MatchGuid),
                ctx.CancellationToken);

            // An empty result yields an empty engagements list, not NotFound. The Count logged
            // below is then 0.
            var response = new EngagementsResponse();
            response.Engagements.AddRange(result.Select(MapEngagementDto));

            _logger.LogDebug("Retrieved {Count} engagements for match {MatchGuid}",
                result.Count, request.MatchGuid);

            return response;
        }
        catch (RpcException)
        {
            // Rethrown as-is so Unauthenticated / PermissionDenied do not
            // surface as Internal.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get engagements for match {MatchGuid}", request.MatchGuid);
            throw new RpcException(new Status(StatusCode.Internal,
                $"Failed to retrieve engagements: {ex.Message}"));
        }
    }

    /// <summary>
    /// Requires authentication but not entitlement. Up to three service calls are made: the weapon
    /// rows, the coverage figures, and, only when the all-lobby cut is empty, the private-match
    /// count. ResolveGame runs again before each call, which is repeated work on the same input
    /// with the same outcome.
    /// </summary>
    public override async Task<WeaponStatsResponse> GetWeaponStats(GetWeaponStatsRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            // LobbyFilter is forwarded exactly as received. Its meaning is decided by the
            // application service, apart from the "all" check in EmptyAllLobbies.
            var result = await applicationService.GetWeaponStatsAsync(
                ResolveGame(request.Game),
                request.LobbyFilter,
                ctx.CancellationToken);

            var response = new WeaponStatsResponse();
            response.Weapons.AddRange(result.Select(MapWeaponStatsDto));

            // Aggregate weapon-attribution quality, when the service has it.
            var coverage = await applicationService.GetWeaponCoverageAsync(
                ResolveGame(request.Game),
                request.LobbyFilter,
                ctx.CancellationToken);
            // A null coverage leaves the Coverage message unset entirely, so the client can tell
            // "no figures" from all-zero counts.
            if (coverage is not null)
            {
                // The four counts are always copied once coverage exists. Only the two percentages
                // are optional.
                response.Coverage = new WeaponCoverageDto
                {
                    KillsInFights = coverage.KillsInFights,
                    KillsWithWeapon = coverage.KillsWithWeapon,
                    DeathsInFights = coverage.DeathsInFights,
                    DeathsWithWeapon = coverage.DeathsWithWeapon,
                };
                // The property pattern unwraps the nullable: a null percentage leaves the optional
                // field unset, while a measured 0 is written as 0.
                if (coverage.KillCoveragePct is { } kill)
                    response.Coverage.KillCoveragePct = kill;
                if (coverage.DeathCoveragePct is { } death)
                    response.Coverage.DeathCoveragePct = death;
            }

            // An all-lobby cut that finds nothing: report how many private
            // matches exist, when the service knows.
            if (EmptyAllLobbies(request.LobbyFilter, result.Select(w => w.WeaponName)))
            {
                // Reached when the filter is empty, whitespace, or "all" in any case, and every
                // weapon name is blank. An empty result also qualifies, because All over zero rows
                // is true. For example, filter "" with no rows triggers this query, while filter
                // "Public" with no rows does not. The "weapons" argument names which page is
                // asking.
                var practice = await applicationService.GetPracticePrivateMatchesAsync(
                    ResolveGame(request.Game),
                    "weapons",
                    ctx.CancellationToken);
                // A null answer means the count is unknown, and the field stays unset rather than
                // reporting 0.
                if (practice is { } matches)
                    response.PracticePrivateMatches = matches;
            }

            _logger.LogDebug("Retrieved {Count} weapon stats for user {UserId}",
                result.Count, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            // Rethrown as-is so Unauthenticated does not surface as Internal.
            throw;
        }
        catch (Exception ex)
        {
            // agentGate is resolved before the try, so it is in scope here for the failure log.
            _logger.LogError(ex, "Failed to get weapon stats for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal,
                $"Failed to retrieve weapon stats: {ex.Message}"));
        }
    }

    /// <summary>
    /// Follows the same flow as GetWeaponStats but without the coverage query. Authentication is
    /// required; entitlement is not.
    /// </summary>
    public override async Task<MapStatsResponse> GetMapStats(GetMapStatsRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            var result = await applicationService.GetMapStatsAsync(
                ResolveGame(request.Game),
                request.LobbyFilter,
                ctx.CancellationToken);

            var response = new MapStatsResponse();
            response.Maps.AddRange(result.Select(MapMapStatsDto));

            // Same reasoning as GetWeaponStats.
            if (EmptyAllLobbies(request.LobbyFilter, result.Select(m => m.MapName)))
            {
                // The same private-match count query, asked for the "maps" page. It is only
                // reached when every returned map name is blank or no rows came back under an
                // all-lobby filter.
                var practice = await applicationService.GetPracticePrivateMatchesAsync(
                    ResolveGame(request.Game),
                    "maps",
                    ctx.CancellationToken);
                if (practice is { } matches)
                    response.PracticePrivateMatches = matches;
            }

            _logger.LogDebug("Retrieved {Count} map stats for user {UserId}",
                result.Count, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            // See GetWeaponStats.
            throw;
        }
        catch (Exception ex)
        {
            // Any non-RPC failure from the two service calls or the mapping ends here as Internal.
            _logger.LogError(ex, "Failed to get map stats for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal,
                $"Failed to retrieve map stats: {ex.Message}"));
        }
    }

    /// <summary>
    /// Follows the same flow as GetMapStats. Emptiness is judged on the Mode names of the rows.
    /// </summary>
    public override async Task<ModeStatsResponse> GetModeStats(GetModeStatsRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            var result = await applicationService.GetModeStatsAsync(
                ResolveGame(request.Game),
                request.LobbyFilter,
                ctx.CancellationToken);

            var response = new ModeStatsResponse();
            response.Modes.AddRange(result.Select(MapModeStatsDto));

            // Same trigger as the weapons/maps fields: the private-match count
            // is only queried when the all-lobby cut is empty.
            if (EmptyAllLobbies(request.LobbyFilter, result.Select(m => m.Mode)))
            {
                // The private-match count is asked for the "modes" page.
                var practice = await applicationService.GetPracticePrivateMatchesAsync(
                    ResolveGame(request.Game),
                    "modes",
                    ctx.CancellationToken);
                if (practice is { } matches)
                    response.PracticePrivateMatches = matches;
            }

            _logger.LogDebug("Retrieved {Count} mode stats for user {UserId}",
                result.Count, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            // See GetWeaponStats.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get mode stats for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal,
                $"Failed to retrieve mode stats: {ex.Message}"));
        }
    }

    /// <summary>
    /// Requires both authentication and entitlement. Days and LobbyFilter are forwarded unchecked,
    /// so range handling is up to the application service.
    /// </summary>
    public override async Task<TrendsResponse> GetTrends(GetTrendsRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            if (!agentGate.EntitlementsOk)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Premium subscription required"));

            // The game is resolved after both gate checks, so an unauthenticated caller never
            // learns whether the game id was valid.
            var result = await applicationService.GetTrendsAsync(
                ResolveGame(request.Game),
                request.Days,
                request.LobbyFilter,
                ctx.CancellationToken);

            // Each trend point goes through MapTrendDataPointDto, which turns null averages into
            // 0.
            var response = new TrendsResponse();
            response.TrendData.AddRange(result.Select(MapTrendDataPointDto));

            _logger.LogDebug("Retrieved {Count} trend data points for {Days} days for user {UserId}",
                result.Count, request.Days, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            // See GetEngagements.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get trends for user {UserId}", agentGate.UserId);
            throw new RpcException(new Status(StatusCode.Internal,
                $"Failed to retrieve trends: {ex.Message}"));
        }
    }

    /// <summary>
    /// An instance method rather than static because it logs through _logger when it skips a bad
    /// insight entry. Scalars are copied directly. Optional strings and numbers are written only
    /// when set. The insight and degraded-metric maps and the file list are filtered on the way
    /// through.
    /// </summary>
    private MatchSummaryDto MapMatchSummaryDto(VelveNo.Models.DTO.GameStats.MatchSummaryDto dto)
    {
        // SpecifyKind only relabels Date as UTC without shifting the clock. The "o" format then
        // emits a round-trip string ending in "Z". A null AnalysisAvailable is sent as false, and
        // null URL or type strings are sent as empty.
        var response = new MatchSummaryDto
        {
            MatchId = dto.MatchId,
            // Absent → null → the field is not emitted:
            ScoreboardCheck = dto.ScoreboardCheck is null ? null : MapScoreboardCheck(dto.ScoreboardCheck),
            MapName = dto.MapName,
            Mode = dto.Mode,
            DurationMs = dto.DurationMs,
            Result = dto.Result,
            Date = DateTime.SpecifyKind(dto.Date, DateTimeKind.Utc).ToString("o"),
            Score = dto.Score,
            InputType = dto.InputType ?? string.Empty,
            ThumbnailUrl = dto.ThumbnailUrl ?? string.Empty,
            AnalysisAvailable = dto.AnalysisAvailable ?? false,
            PrimaryWeapon = dto.PrimaryWeapon ?? string.Empty,
            VideoUrl = dto.VideoUrl ?? string.Empty,
            LobbyType = dto.LobbyType ?? string.Empty,
            IsLocalOnly = dto.IsLocalOnly,
            IsDataUploaded = dto.IsDataUploaded,
            IsRecordSynced = dto.IsRecordSynced,
            IsHardcore = dto.IsHardcore
        };

        // Null is absent, same rule as ScoreboardCheck.
        if (dto.PrivateMatchClass != null) response.PrivateMatchClass = dto.PrivateMatchClass;
        if (dto.GradeStatus != null) response.GradeStatus = dto.GradeStatus;
        if (dto.NotGradedReason != null) response.NotGradedReason = dto.NotGradedReason;
        if (dto.NotGradedMode != null) response.NotGradedMode = dto.NotGradedMode;
        if (dto.NeverGradedReason != null) response.NeverGradedReason = dto.NeverGradedReason;
        if (dto.NeverGradedMode != null) response.NeverGradedMode = dto.NeverGradedMode;

        // A null entry, or one without a status, is logged and dropped rather
        // than serialized — MapAvailabilityEntry would dereference it.
        if (dto.AvailableInsights is { } insights)
        {
            // Keys are copied as they are. Only the entry value is checked, and a skipped key is
            // simply absent from the wire map.
            foreach (var (key, entry) in insights)
            {
                // Both a missing entry and an entry with a null Status are skipped. Protobuf
                // string setters reject null, so mapping such an entry would throw and fail the
                // whole call.
                if (entry is null || entry.Status is null)
                {
                    _logger.LogWarning(
                        "Null or invalid AvailableInsights entry for key {InsightKey} on match {MatchId}; skipping",
                        key, dto.MatchId);
                    continue;
                }
                // MapAvailabilityEntry is only reached with a non-null Status, which it relies on.
                response.AvailableInsights[key] = MapAvailabilityEntry(entry);
            }
        }

        // Unlike the grade fields above, which test only for null, an empty AnalysisStatus is also
        // treated as absent. For example, "" leaves the field unset.
        if (!string.IsNullOrEmpty(dto.AnalysisStatus))
            response.AnalysisStatus = dto.AnalysisStatus;
        // The service's AnalysisErrorMessage is sent in the wire field named AnalysisError, under
        // the same empty-is-absent rule.
        if (!string.IsNullOrEmpty(dto.AnalysisErrorMessage))
            response.AnalysisError = dto.AnalysisErrorMessage;

        // Nullable scalar fields (proto3 `optional`): only set when the source
        // value is non-null so the field stays unset rather than stamping a zero.
        if (dto.Kills.HasValue) response.Kills = dto.Kills.Value;
        if (dto.Deaths.HasValue) response.Deaths = dto.Deaths.Value;
        if (dto.Assists.HasValue) response.Assists = dto.Assists.Value;
        if (dto.KdRatio.HasValue) response.KdRatio = dto.KdRatio.Value;
        if (dto.AccuracyPct.HasValue) response.AccuracyPct = dto.AccuracyPct.Value;
        if (dto.EngagementCount.HasValue) response.EngagementCount = dto.EngagementCount.Value;
        if (dto.AvgReactionMs.HasValue) response.AvgReactionMs = dto.AvgReactionMs.Value;
        if (dto.AvgTTKMs.HasValue) response.AvgTtkMs = dto.AvgTTKMs.Value;
        if (dto.AvgCenteringScore.HasValue) response.AvgCenteringScore = dto.AvgCenteringScore.Value;
        if (dto.MedianReactionMs.HasValue) response.MedianReactionMs = dto.MedianReactionMs.Value;

        // Always emit the map (possibly empty). An empty key is dropped and a
        // null reason travels as empty.
        foreach (var (metric, reason) in dto.DegradedMetrics ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrEmpty(metric))
                response.DegradedMetrics[metric] = reason ?? string.Empty;
        }

        // Starting and ending skill ratings are independent. One can be set while the other stays
        // unset.
        if (dto.StartingSR.HasValue) response.StartingSr = dto.StartingSR.Value;
        if (dto.EndingSR.HasValue) response.EndingSr = dto.EndingSR.Value;

        // Scalar-string playback/input URLs. Empty when unset.
        response.AudioMicUrl = dto.AudioMicUrl ?? string.Empty;
        // These three URLs are plain proto strings, so null has to become empty: the field cannot
        // be left absent.
        response.AudioVoiceUrl = dto.AudioVoiceUrl ?? string.Empty;
        response.InputDataUrl = dto.InputDataUrl ?? string.Empty;

        // A file counts as locally missing when a path is recorded but the
        // file is not on disk.
        if (dto.Files is { Count: > 0 })
        {
            // A null or empty file list leaves Files empty. Null sizes and durations become 0
            // here, unlike the optional fields above, so a 0 can mean either unknown or truly
            // zero. For LocalMissing: HasLocal false with a non-empty LocalPath gives true, while
            // HasLocal false with no path gives false.
            response.Files.AddRange(dto.Files.Select(f => new MatchFileInfoDto
            {
                Role = f.Role,
                LocalPath = f.LocalPath ?? string.Empty,
                RemoteUrl = f.RemoteUrl ?? string.Empty,
                HasLocal = f.HasLocal,
                HasRemote = f.HasRemote,
                IsUploaded = f.IsUploaded,
                SizeBytes = f.SizeBytes ?? 0,
                DurationMs = f.DurationMs ?? 0,
                LocalMissing = !f.HasLocal && !string.IsNullOrEmpty(f.LocalPath)
            }));
        }

        return response;
    }

    /// <summary>
    /// Wire mapping for one insight availability entry; internal so unit tests
    /// can drive it without an in-process gRPC server.
    /// </summary>
    internal static InsightAvailability MapAvailabilityEntry(
        VelveNo.Models.DTO.InsightAvailabilityEntryDto entry)
    {
        // Status is assigned without a check. Both callers in this class skip entries whose Status
        // is null before calling this.
        var wire = new InsightAvailability { Status = entry.Status };
        if (entry.Basis is not null) wire.Basis = entry.Basis;
        if (entry.Reason is not null) wire.Reason = entry.Reason;
        // A nullable bool: unset and false are different on the wire.
        if (entry.Provisional.HasValue) wire.Provisional = entry.Provisional.Value;
        // Optional companion: only set when well-formed (bands.Length + 1 ==
        // labels.Length, non-empty labels, finite values); a malformed pair
        // is dropped.
        if (entry.Bands is not null && entry.BandLabels is not null
            && entry.BandLabels.Length == entry.Bands.Length + 1
            && entry.BandLabels.All(l => !string.IsNullOrEmpty(l))
            && entry.Bands.All(double.IsFinite))
        {
            // For example, Bands [10, 20] with labels ["low", "mid", "high"] passes, since 3 == 2
            // + 1, and both lists are copied. The same bands with two labels, an empty label, or a
            // NaN or infinite band drop both lists together, so the client never gets a mismatched
            // pair.
            wire.Bands.AddRange(entry.Bands);
            wire.BandLabels.AddRange(entry.BandLabels);
        }
        // Optional alignment; left unset when null.
        if (entry.Alignment is not null) wire.Alignment = entry.Alignment;
        // Alignment is copied only when it is non-null.
        return wire;
    }

    private static ScoreboardCheckDto MapScoreboardCheck(VelveNo.Models.DTO.Coaching.ScoreboardCheckDto dto)
    {
        // Counts are appended in source order. MapMatchSummaryDto calls this only for a non-null
        // check, while MapMatchReviewDto passes a default instance in place of null.
        var wire = new ScoreboardCheckDto { Status = dto.Status, Message = dto.Message };
        wire.Counts.AddRange(dto.Counts);
        return wire;
    }

    /// <summary>
    /// Header, ScoreboardCheck, Timeline, FunFacts, Rail and Numbers are always set. A null service
    /// section is replaced by a freshly constructed default before mapping, so the client receives
    /// an empty section instead of an absent one. Records, CoachReview and CoachOverview are the
    /// optional sections.
    /// </summary>
    private MatchReviewDto MapMatchReviewDto(VelveNo.Models.DTO.Coaching.MatchReviewDto dto)
    {
        // The header reuses MapMatchSummaryDto, so the same optional-field rules and insight-entry
        // logging apply to it.
        var response = new MatchReviewDto
        {
            Header = MapMatchSummaryDto(dto.Header ?? new VelveNo.Models.DTO.GameStats.MatchSummaryDto()),
            ScoreboardCheck = MapScoreboardCheck(dto.ScoreboardCheck ?? new VelveNo.Models.DTO.Coaching.ScoreboardCheckDto()),
            Timeline = MapReviewTimeline(dto.Timeline ?? new VelveNo.Models.DTO.Coaching.ReviewTimelineDto()),
            FunFacts = MapFunFacts(dto.FunFacts ?? new VelveNo.Models.DTO.Coaching.ReviewFunFactsDto()),
            Rail = MapReviewRail(dto.Rail ?? new VelveNo.Models.DTO.Coaching.ReviewRailDto()),
            Numbers = new NumbersDto(),
            IsSynthetic = dto.IsSynthetic,
            ReviewVersion = dto.ReviewVersion
        };

        // Records, CoachReview and CoachOverview are left unset when the service has none, unlike
        // the always-present sections above.
        if (dto.Records is not null)
            response.Records = MapRecords(dto.Records);

        if (dto.CoachReview is not null)
            response.CoachReview = MapCoachReview(dto.CoachReview);

        if (dto.CoachOverview is not null)
            response.CoachOverview = MapCoachOverview(dto.CoachOverview);

        // Set only when present.
        if (dto.Provider is not null) response.Provider = dto.Provider;
        // Each of these two strings is written independently, only when non-null.
        if (dto.PipelineVersion is not null) response.PipelineVersion = dto.PipelineVersion;

        // Same wire rules as MatchSummaryDto.DegradedMetrics (always present,
        // possibly empty; empty key dropped, null reason sent as empty).
        foreach (var (metric, reason) in dto.DegradedMetrics ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrEmpty(metric))
                response.DegradedMetrics[metric] = reason ?? string.Empty;
        }

        // Rows with no MetricId can't correlate to a metric and are dropped.
        response.Metrics.AddRange((dto.Metrics ?? [])
            .Where(m => m is not null && !string.IsNullOrEmpty(m.MetricId))
            .Select(m =>
            {
                // Only rows with a non-empty MetricId reach this point. For example, a row with
                // MetricId "" is dropped. N and Confidence stay unset when null, so "no sample
                // count" differs from 0.
                var wire = new MatchMetricValueDto { MetricId = m.MetricId, Value = m.Value };
                if (m.N.HasValue) wire.N = m.N.Value;
                if (m.Confidence.HasValue) wire.Confidence = m.Confidence.Value;
                return wire;
            }));

        // Per-weapon breakdown.
        response.Numbers.Weapons.AddRange((dto.Numbers?.Weapons ?? [])
            .Select(w =>
            {
                // A null Numbers or Weapons list yields no rows. Fights, Kills and Deaths are
                // always written, while class, accuracy and time-to-kill are optional.
                var wire = new WeaponBreakdownDto
                {
                    Weapon = w.Weapon,
                    Fights = w.Fights,
                    Kills = w.Kills,
                    Deaths = w.Deaths,
                };
                if (w.WeaponClass is not null) wire.WeaponClass = w.WeaponClass;
                if (w.AccuracyPct.HasValue) wire.AccuracyPct = w.AccuracyPct.Value;
                if (w.AvgTtkMs.HasValue) wire.AvgTtkMs = w.AvgTtkMs.Value;
                return wire;
            }));

        // Per-insight availability; invalid entries are logged and skipped.
        if (dto.Availability is { } availability)
        {
            // Applies the same skip rule as the summary's AvailableInsights, checked against this
            // review's own Availability map.
            foreach (var (key, entry) in availability)
            {
                if (entry is null || entry.Status is null)
                {
                    // The header may be null, so the match id in this warning can be null too.
                    _logger.LogWarning(
                        "Null or invalid Availability entry for key {InsightKey} on match review {MatchId}; skipping",
                        key, dto.Header?.MatchId);
                    continue;
                }
                response.Availability[key] = MapAvailabilityEntry(entry);
            }
        }

        return response;
    }

    private static ReviewTimelineDto MapReviewTimeline(
        VelveNo.Models.DTO.Coaching.ReviewTimelineDto dto)
    {
        // Builds the timeline section. Every source list falls back to empty when null, and
        // optional numbers are written only when they have a value.
        var timeline = new ReviewTimelineDto();
        timeline.Moments.AddRange((dto.Moments ?? [])
            .Select(m =>
            {
                // Ids, type, label and the start and end bounds are always copied. Peak,
                // thumbnail, score, round and versus follow the optional rule below.
                var moment = new MomentDto
                {
                    MomentId = m.MomentId,
                    MatchId = m.MatchId,
                    MomentType = m.MomentType,
                    AvailabilityKey = m.AvailabilityKey,
                    Label = m.Label,
                    StartMs = m.StartMs,
                    EndMs = m.EndMs
                };
                if (m.PeakMs.HasValue) moment.PeakMs = m.PeakMs.Value;
                if (m.ThumbnailMs.HasValue) moment.ThumbnailMs = m.ThumbnailMs.Value;
                if (m.Score.HasValue) moment.Score = m.Score.Value;
                if (m.Round.HasValue) moment.Round = m.Round.Value;
                if (m.Versus.HasValue) moment.Versus = m.Versus.Value;
                return moment;
            }));

        timeline.Fights.AddRange((dto.Fights ?? [])
            .Select(f =>
            {
                // EngagementId, bounds and Outcome are required. Everything else is optional or a
                // list.
                var fight = new FightDto
                {
                    EngagementId = f.EngagementId,
                    StartMs = f.StartMs,
                    EndMs = f.EndMs,
                    Outcome = f.Outcome
                };
                // Optional fields — unset means "unmeasured", distinct from a
                // measured zero.
                if (f.Grade is not null) fight.Grade = f.Grade;
                if (f.Weapon is not null) fight.Weapon = f.Weapon;
                if (f.WeaponClass is not null) fight.WeaponClass = f.WeaponClass;
                if (f.ReactionMs.HasValue) fight.ReactionMs = f.ReactionMs.Value;
                if (f.TimeToFirstShotMs.HasValue) fight.TimeToFirstShotMs = f.TimeToFirstShotMs.Value;
                if (f.MeasurementConfidence is not null) fight.MeasurementConfidence = f.MeasurementConfidence;
                // A null flag list adds nothing, so the repeated field stays empty.
                fight.MeasurementFlags.AddRange(f.MeasurementFlags ?? []);
                if (f.TtkMs.HasValue) fight.TtkMs = f.TtkMs.Value;
                if (f.AccuracyPct.HasValue) fight.AccuracyPct = f.AccuracyPct.Value;
                if (f.CenteringScore.HasValue) fight.CenteringScore = f.CenteringScore.Value;
                // Exact counters, left unset when the engagement lacks them.
                if (f.ShotsFired.HasValue) fight.ShotsFired = f.ShotsFired.Value;
                if (f.ShotsHit.HasValue) fight.ShotsHit = f.ShotsHit.Value;
                if (f.Headshots.HasValue) fight.Headshots = f.Headshots.Value;
                if (f.DamageDealt.HasValue) fight.DamageDealt = f.DamageDealt.Value;
                if (f.DamageReceived.HasValue) fight.DamageReceived = f.DamageReceived.Value;
                if (f.EnemyCount.HasValue) fight.EnemyCount = f.EnemyCount.Value;
                if (f.StartedSprinting.HasValue) fight.StartedSprinting = f.StartedSprinting.Value;
                if (f.StartedInAds.HasValue) fight.StartedInAds = f.StartedInAds.Value;
                return fight;
            }));

        // Coach spans carry only an id, bounds and severity, all copied directly.
        timeline.Coach.AddRange((dto.Coach ?? [])
            .Select(c => new CoachSpanDto
            {
                InsightId = c.InsightId,
                StartMs = c.StartMs,
                EndMs = c.EndMs,
                Severity = c.Severity
            }));

        // Events are a flat list of time and kind pairs.
        timeline.Events.AddRange((dto.Events ?? [])
            .Select(e => new TimelineEventDto { TMs = e.TMs, Kind = e.Kind }));

        // Score and Positions are nested optional messages, so a null source leaves each one
        // unset.
        if (dto.Score is not null)
            timeline.Score = MapScoreTimeline(dto.Score);

        if (dto.Positions is not null)
            timeline.Positions = MapPositions(dto.Positions);

        // Live-play windows.
        timeline.LivePlay.AddRange((dto.LivePlay ?? [])
            .Select(w => new LivePlayWindowDto { StartMs = w.StartMs, EndMs = w.EndMs }));

        // The timeline is returned even when every list is empty.
        return timeline;
    }

    internal static CoachOverviewDto MapCoachOverview(
        VelveNo.Models.DTO.Coaching.CoachOverviewDto dto)
    {
        // Model and PromptVersion fall back to empty strings. V is copied unchanged.
        var overview = new CoachOverviewDto
        {
            V = dto.V,
            Model = dto.Model ?? string.Empty,
            PromptVersion = dto.PromptVersion ?? string.Empty,
            // An empty source is treated as "model".
            Source = string.IsNullOrEmpty(dto.Source) ? "model" : dto.Source,
        };

        // SpecifyKind relabels the stored time as UTC without shifting it. The invariant-culture
        // "O" format then gives a round-trip string ending in "Z". A null source leaves the field
        // unset.
        if (dto.GeneratedAtUtc is not null)
            overview.GeneratedAtUtc = DateTime.SpecifyKind(dto.GeneratedAtUtc.Value, DateTimeKind.Utc)
                .ToString("O", System.Globalization.CultureInfo.InvariantCulture);

        // The three line lists share one filter, which drops null entries and entries with empty
        // text.
        overview.HowItWent.AddRange(MapOverviewLines(dto.HowItWent));
        overview.WentWell.AddRange(MapOverviewLines(dto.WentWell));
        overview.WorkOn.AddRange(MapOverviewLines(dto.WorkOn));

        // Moments without text are dropped, and each surviving moment's Times go through the same
        // time filter as lines.
        overview.MomentsToWatch.AddRange((dto.MomentsToWatch ?? [])
            .Where(m => m is not null && !string.IsNullOrEmpty(m.Text))
            .Select(m =>
            {
                var entry = new CoachOverviewMomentDto { Text = m.Text, TimeMs = m.TimeMs };
                entry.Times.AddRange(MapOverviewTimes(m.Times));
                return entry;
            }));

        // The property pattern fails for a null NextMatch, a null Text, or an empty Text. For
        // example, Text "" leaves NextMatch unset.
        if (dto.NextMatch is { Text.Length: > 0 } next)
            overview.NextMatch = MapOverviewLine(next);

        return overview;
    }

    /// <summary>Drops null and empty-text entries.</summary>
    private static IEnumerable<CoachOverviewLineDto> MapOverviewLines(
        List<VelveNo.Models.DTO.Coaching.CoachOverviewLineDto>? lines) =>
        (lines ?? [])
        .Where(l => l is not null && !string.IsNullOrEmpty(l.Text))
        .Select(MapOverviewLine);

    /// <summary>
    /// Both callers (MapOverviewLines and NextMatch) have already ruled out null lines and empty
    /// text, so Text can be copied directly.
    /// </summary>
    private static CoachOverviewLineDto MapOverviewLine(
        VelveNo.Models.DTO.Coaching.CoachOverviewLineDto line)
    {
        var wire = new CoachOverviewLineDto { Text = line.Text };
        if (line.TimeMs.HasValue) wire.TimeMs = line.TimeMs.Value;
        wire.Times.AddRange(MapOverviewTimes(line.Times));
        return wire;
    }

    /// <summary>
    /// A time entry with empty text is dropped even if its Ms value is set.
    /// </summary>
    private static IEnumerable<CoachOverviewTimeDto> MapOverviewTimes(
        List<VelveNo.Models.DTO.Coaching.CoachOverviewTimeDto>? times) =>
        (times ?? [])
        .Where(t => t is not null && !string.IsNullOrEmpty(t.Text))
        .Select(t => new CoachOverviewTimeDto { Text = t.Text, Ms = t.Ms });

    /// <summary>
    /// Wire mapping for the `coach_review` evidence object. Always returns a
    /// non-null object: the caller sets it whenever the service emitted it.
    /// Null list entries are dropped.
    /// </summary>
    internal static CoachReviewDto MapCoachReview(
        VelveNo.Models.DTO.Coaching.CoachReviewDto dto)
    {
        // A null Status becomes empty. Picked and Of are copied as they are.
        var review = new CoachReviewDto
        {
            V = dto.V,
            Status = dto.Status ?? string.Empty,
            Picked = dto.Picked,
            Of = dto.Of,
        };

        if (dto.Reason is not null) review.Reason = dto.Reason;
        if (dto.Input is not null) review.Input = dto.Input;

        // Picks, notes, themes, lines and calls all drop null entries first, so the per-item
        // mappers never see null.
        review.Picks.AddRange((dto.Picks ?? [])
            .Where(p => p is not null)
            .Select(MapCoachReviewPick));

        if (dto.Pattern is not null)
            review.Pattern = MapCoachReviewPattern(dto.Pattern);

        // Notes use the same evidence rules as CopyEvidence, written inline. For example, key ""
        // or a NaN value is dropped, while a text of "" is kept.
        review.MatchNotes.AddRange((dto.MatchNotes ?? [])
            .Where(n => n is not null)
            .Select(note =>
            {
                var wire = new CoachReviewMatchNoteDto
                {
                    Id = note.Id ?? string.Empty,
                    Type = note.Type ?? string.Empty,
                    Tag = note.Tag ?? string.Empty,
                };
                foreach (var (key, number) in note.Evidence ?? new Dictionary<string, double>())
                {
                    if (!string.IsNullOrEmpty(key) && double.IsFinite(number)) wire.Evidence[key] = number;
                }
                foreach (var (key, text) in note.EvidenceText ?? new Dictionary<string, string>())
                {
                    if (!string.IsNullOrEmpty(key) && text is not null) wire.EvidenceText[key] = text;
                }
                // The window is optional; null leaves it unset.
                if (note.Window is not null) wire.Window = MapCoachReviewWindow(note.Window);
                return wire;
            }));

        // Themes reuse the pattern mapper, so they share its tape and example handling with
        // Pattern.
        review.Themes.AddRange((dto.Themes ?? [])
            .Where(t => t is not null)
            .Select(MapCoachReviewPattern));

        // Type falls back to empty and Value is always written. Basis, Usual, Unit and Pct are
        // optional.
        review.MatchLines.AddRange((dto.MatchLines ?? [])
            .Where(l => l is not null)
            .Select(matchLine =>
            {
                var wire = new CoachReviewMatchLineDto
                {
                    Type = matchLine.Type ?? string.Empty,
                    Value = matchLine.Value,
                };
                if (matchLine.Basis is not null) wire.Basis = matchLine.Basis;
                if (matchLine.Usual is not null) wire.Usual = MapCoachReviewUsual(matchLine.Usual);
                if (matchLine.Unit is not null) wire.Unit = matchLine.Unit;
                if (matchLine.Pct.HasValue) wire.Pct = matchLine.Pct.Value;
                return wire;
            }));

        review.Calls.AddRange((dto.Calls ?? [])
            .Where(c => c is not null)
            .Select(MapCoachReviewCall));

        // The review object is returned even when every list is empty.
        return review;
    }

    /// <summary>
    /// Tape is always set: MapCoachReviewTape returns an empty tape for a null source, so the
    /// client never has to handle a missing tape on a call.
    /// </summary>
    private static CoachReviewCallDto MapCoachReviewCall(
        VelveNo.Models.DTO.Coaching.CoachReviewCallDto call)
    {
        var wire = new CoachReviewCallDto
        {
            Id = call.Id ?? string.Empty,
            Type = call.Type ?? string.Empty,
            Tag = call.Tag ?? string.Empty,
            Tape = MapCoachReviewTape(call.Tape),
            InCoachReview = call.InCoachReview,
        };

        // Fight is a nullable index. Writing it only when set keeps "no fight" distinct from fight
        // 0.
        if (call.Fight.HasValue) wire.Fight = call.Fight.Value;
        if (call.Window is not null) wire.Window = MapCoachReviewWindow(call.Window);
        if (call.Why is not null) wire.Why = call.Why;

        // Numeric and text evidence go through the shared filter into the wire maps.
        CopyEvidence(call.Evidence, wire.Evidence, call.EvidenceText, wire.EvidenceText);

        if (call.Usual is not null)
            wire.Usual = MapCoachReviewUsual(call.Usual);
        if (call.Rank is not null)
            wire.Rank = MapCoachReviewRank(call.Rank);

        // Null moments are dropped. Each remaining moment keeps its key, with an optional time.
        wire.Moments.AddRange(MapCoachReviewMoments(call.Moments));

        if (call.Overlay is not null)
            wire.Overlay = MapCoachReviewOverlay(call.Overlay);

        return wire;
    }

    /// <summary>
    /// Shared by the single Pattern and every Theme. A null fight list becomes an empty repeated
    /// field.
    /// </summary>
    private static CoachReviewPatternDto MapCoachReviewPattern(
        VelveNo.Models.DTO.Coaching.CoachReviewPatternDto dto)
    {
        var wire = new CoachReviewPatternDto
        {
            Type = dto.Type ?? string.Empty,
            Count = dto.Count,
        };
        wire.Fights.AddRange(dto.Fights ?? []);

        if (dto.PickId is not null) wire.PickId = dto.PickId;

        // Each example, like picks and calls, always carries a tape, even when the source tape is
        // null.
        wire.Examples.AddRange((dto.Examples ?? [])
            .Where(e => e is not null)
            .Select(example =>
            {
                var mapped = new CoachReviewExampleDto
                {
                    Id = example.Id ?? string.Empty,
                    Tape = MapCoachReviewTape(example.Tape),
                };
                if (example.Fight.HasValue) mapped.Fight = example.Fight.Value;
                if (example.Window is not null) mapped.Window = MapCoachReviewWindow(example.Window);
                return mapped;
            }));

        return wire;
    }

    /// <summary>
    /// Same shape as MapCoachReviewCall, plus an optional map block and goal, metric, skill and
    /// pair links.
    /// </summary>
    private static CoachReviewPickDto MapCoachReviewPick(
        VelveNo.Models.DTO.Coaching.CoachReviewPickDto pick)
    {
        var wire = new CoachReviewPickDto
        {
            Id = pick.Id ?? string.Empty,
            Type = pick.Type ?? string.Empty,
            Tag = pick.Tag ?? string.Empty,
            Tape = MapCoachReviewTape(pick.Tape),
        };

        if (pick.Fight.HasValue) wire.Fight = pick.Fight.Value;
        if (pick.Window is not null) wire.Window = MapCoachReviewWindow(pick.Window);
        // A map block is created whenever the source has one, even if every field inside it is
        // null.
        if (pick.Map is not null)
        {
            wire.Map = new CoachReviewMapDto();
            if (pick.Map.Hill is not null) wire.Map.Hill = pick.Map.Hill;
            // Coordinates are copied only as pairs. For example, HillX 0.4 with HillY null leaves
            // both unset, so the client never gets half a point. The centre point follows the same
            // rule.
            if (pick.Map.HillX is { } hillX && pick.Map.HillY is { } hillY)
            {
                wire.Map.HillX = hillX;
                wire.Map.HillY = hillY;
            }
            if (pick.Map.CentreX is { } centreX && pick.Map.CentreY is { } centreY)
            {
                wire.Map.CentreX = centreX;
                wire.Map.CentreY = centreY;
            }
            if (pick.Map.Side is not null) wire.Map.Side = pick.Map.Side;
            // Infinite or NaN radii are dropped; finite values are written.
            if (pick.Map.RadiusM is { } radius && double.IsFinite(radius)) wire.Map.RadiusM = radius;
            // Null death entries are dropped, and each death carries a time and a position.
            wire.Map.Deaths.AddRange((pick.Map.Deaths ?? [])
                .Where(d => d is not null)
                .Select(d => new CoachReviewMapDeathDto
                {
                    TMs = d.TMs,
                    X = d.X,
                    Y = d.Y,
                }));
        }
        // These links are each written only when present.
        if (pick.GoalId.HasValue) wire.GoalId = pick.GoalId.Value;
        if (pick.MetricId is not null) wire.MetricId = pick.MetricId;
        if (pick.Skill is not null) wire.Skill = pick.Skill;
        if (pick.Why is not null) wire.Why = pick.Why;
        if (pick.PairId is not null) wire.PairId = pick.PairId;

        CopyEvidence(pick.Evidence, wire.Evidence, pick.EvidenceText, wire.EvidenceText);

        if (pick.Usual is not null)
            wire.Usual = MapCoachReviewUsual(pick.Usual);
        if (pick.Rank is not null)
            wire.Rank = MapCoachReviewRank(pick.Rank);

        wire.Moments.AddRange(MapCoachReviewMoments(pick.Moments));

        if (pick.Overlay is not null)
            wire.Overlay = MapCoachReviewOverlay(pick.Overlay);

        return wire;
    }

    /// <summary>
    /// Copies numeric and text evidence, skipping empty keys, non-finite
    /// numbers and null texts; an empty text is kept.
    /// </summary>
    private static void CopyEvidence(
        Dictionary<string, double>? evidence,
        Google.Protobuf.Collections.MapField<string, double> numbers,
        Dictionary<string, string>? evidenceText,
        Google.Protobuf.Collections.MapField<string, string> words)
    {
        // For example, {"": 1, "a": NaN, "b": 2} copies only "b" = 2, and {"c": null, "d": ""}
        // copies only "d" = "". The source dictionaries have unique keys, so the indexer never
        // overwrites within one call.
        foreach (var (key, number) in evidence ?? new Dictionary<string, double>())
        {
            if (!string.IsNullOrEmpty(key) && double.IsFinite(number)) numbers[key] = number;
        }
        foreach (var (key, text) in evidenceText ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrEmpty(key) && text is not null) words[key] = text;
        }
    }

    private static CoachReviewRankLineDto MapCoachReviewRank(
        VelveNo.Models.DTO.Coaching.CoachReviewRankLineDto rank)
    {
        // Null ids become empty. Value and N are always copied, and ModeGroup is optional.
        var wire = new CoachReviewRankLineDto
        {
            MetricId = rank.MetricId ?? string.Empty,
            TierId = rank.TierId ?? string.Empty,
            Value = rank.Value,
            N = rank.N,
        };
        if (rank.ModeGroup is not null) wire.ModeGroup = rank.ModeGroup;
        return wire;
    }

    private static IEnumerable<CoachReviewMomentDto> MapCoachReviewMoments(
        List<VelveNo.Models.DTO.Coaching.CoachReviewMomentDto>? moments) =>
        (moments ?? [])
        .Where(m => m is not null)
        .Select(m =>
        {
            // A null K becomes empty, and the time is optional.
            var wire = new CoachReviewMomentDto { K = m.K ?? string.Empty };
            if (m.TMs.HasValue) wire.TMs = m.TMs.Value;
            return wire;
        });

    private static CoachReviewOverlayDto MapCoachReviewOverlay(
        VelveNo.Models.DTO.Coaching.CoachReviewOverlayDto overlay)
    {
        // The frame size is always written.
        var wire = new CoachReviewOverlayDto
        {
            FrameWidth = overlay.FrameWidth,
            FrameHeight = overlay.FrameHeight,
        };
        wire.Enemy.AddRange((overlay.Enemy ?? [])
            .Where(b => b is not null)
            .Select(b =>
            {
                var box = new CoachReviewBoxDto
                {
                    TMs = b.TMs,
                    X1 = b.X1,
                    Y1 = b.Y1,
                    X2 = b.X2,
                    Y2 = b.Y2,
                };
                // Box confidence is kept only when it is present and finite.
                if (b.Conf is { } conf && double.IsFinite(conf)) box.Conf = conf;
                return box;
            }));
        // A null crosshair leaves the message unset.
        if (overlay.Crosshair is not null)
        {
            wire.Crosshair = new CoachReviewCrosshairDto
            {
                X = overlay.Crosshair.X,
                Y = overlay.Crosshair.Y,
                RingPct = overlay.Crosshair.RingPct,
            };
        }
        // Chips drop null entries, and a null K becomes empty.
        wire.Chips.AddRange((overlay.Chips ?? [])
            .Where(c => c is not null)
            .Select(c => new CoachReviewChipDto { TMs = c.TMs, K = c.K ?? string.Empty }));
        return wire;
    }

    private static CoachReviewWindowDto MapCoachReviewWindow(
        VelveNo.Models.DTO.Coaching.CoachReviewWindowDto window)
    {
        // A null Kind becomes empty. N and Label are optional.
        var wire = new CoachReviewWindowDto
        {
            Kind = window.Kind ?? string.Empty,
            StartMs = window.StartMs,
            EndMs = window.EndMs,
        };
        if (window.N.HasValue) wire.N = window.N.Value;
        if (window.Label is not null) wire.Label = window.Label;
        return wire;
    }

    private static CoachReviewTapeDto MapCoachReviewTape(
        VelveNo.Models.DTO.Coaching.CoachReviewTapeDto? tape)
    {
        // A null source yields a tape whose fields hold proto3 defaults, so pick, call and example
        // tapes are always present.
        var wire = new CoachReviewTapeDto();
        if (tape is null) return wire;
        wire.StartMs = tape.StartMs;
        wire.EndMs = tape.EndMs;
        wire.KeyMs = tape.KeyMs;
        // SyncMs is optional, unlike the three required offsets above.
        if (tape.SyncMs.HasValue) wire.SyncMs = tape.SyncMs.Value;
        return wire;
    }

    private static CoachReviewUsualDto MapCoachReviewUsual(
        VelveNo.Models.DTO.Coaching.CoachReviewUsualDto usual)
    {
        // A null Basis becomes empty. Unit and ThisMatch are optional.
        var wire = new CoachReviewUsualDto
        {
            Value = usual.Value,
            N = usual.N,
            Basis = usual.Basis ?? string.Empty,
        };
        if (usual.Unit is not null) wire.Unit = usual.Unit;
        if (usual.ThisMatch.HasValue) wire.ThisMatch = usual.ThisMatch.Value;
        return wire;
    }

    private static MatchRecordsDto MapRecords(
        VelveNo.Models.DTO.Coaching.MatchRecordsDto dto)
    {
        // Copies one wins, losses and draws triple.
        static RecordLineDto Line(VelveNo.Models.DTO.Coaching.RecordLineDto line) =>
            new()
            {
                Wins = line.Wins,
                Losses = line.Losses,
                Draws = line.Draws,
            };

        // Every part of the records block is optional, so an empty source gives an empty message.
        var wire = new MatchRecordsDto();
        if (dto.LobbyType is not null) wire.LobbyType = dto.LobbyType;
        if (dto.Map is not null) wire.Map = Line(dto.Map);
        if (dto.Mode is not null) wire.Mode = Line(dto.Mode);
        if (dto.MapMode is not null) wire.MapMode = Line(dto.MapMode);
        return wire;
    }

    /// <summary>
    /// Service fun facts → wire copy (optional fields stay unset when null).
    /// </summary>
    private static ReviewFunFactsDto MapFunFacts(
        VelveNo.Models.DTO.Coaching.ReviewFunFactsDto dto)
    {
        // Copies one life: its kill count, bounds, and whether it ended in a death.
        static ObservedLifeDto Life(VelveNo.Models.DTO.Coaching.ObservedLifeDto life) => new()
        {
            Kills = life.Kills,
            StartMs = life.StartMs,
            EndMs = life.EndMs,
            EndsWithDeath = life.EndsWithDeath,
        };

        var wire = new ReviewFunFactsDto();
        // BestLife is optional. Every life in Lives is mapped in order.
        if (dto.BestLife is not null) wire.BestLife = Life(dto.BestLife);
        wire.Lives.AddRange(dto.Lives.Select(Life));
        wire.Fights.AddRange(dto.Fights.Select(f =>
        {
            var fight = new FightContextDto
            {
                FightId = f.FightId,
                StartMs = f.StartMs,
                EndMs = f.EndMs,
                Outcome = f.Outcome,
                Kills = f.Kills,
                Deaths = f.Deaths
            };
            // Per-fight optional context. OpponentsMin, starting health and the hurt flag stay
            // unset when unknown.
            if (f.FirstDamage is not null) fight.FirstDamage = f.FirstDamage;
            if (f.OpponentsMin.HasValue) fight.OpponentsMin = f.OpponentsMin.Value;
            if (f.HealthAtFightStart.HasValue) fight.HealthAtFightStart = f.HealthAtFightStart.Value;
            if (f.TookFightHurt.HasValue) fight.TookFightHurt = f.TookFightHurt.Value;
            if (f.Weapon is not null) fight.Weapon = f.Weapon;
            return fight;
        }));

        // Copies only Status, Basis and Reason inline. Provisional, bands and alignment are not
        // carried over here, unlike MapAvailabilityEntry.
        foreach (var (key, entry) in dto.Availability)
        {
            var availability = new InsightAvailability { Status = entry.Status };
            if (entry.Basis is not null) availability.Basis = entry.Basis;
            if (entry.Reason is not null) availability.Reason = entry.Reason;
            wire.Availability[key] = availability;
        }

        return wire;
    }

    private static MatchPositionsDto MapPositions(VelveNo.Models.DTO.Coaching.MatchPositionsDto dto)
    {
        // Null map id and frame become empty, and Scale is always copied. The art, hash, coverage,
        // URL and ranked block are optional.
        var wire = new MatchPositionsDto
        {
            MapId = dto.MapId ?? string.Empty,
            Frame = dto.Frame ?? string.Empty,
            Scale = dto.Scale,
        };

        if (dto.PackArt is not null) wire.PackArt = dto.PackArt;
        if (dto.PackSha256 is not null) wire.PackSha256 = dto.PackSha256;
        if (dto.Coverage.HasValue) wire.Coverage = dto.Coverage.Value;
        if (dto.TacMapUrl is not null) wire.TacMapUrl = dto.TacMapUrl;
        // Ranked eligibility always carries a map (possibly empty) and the Eligible flag. Mode is
        // optional.
        if (dto.Ranked is not null)
        {
            wire.Ranked = new PositionsRankedDto
            {
                Map = dto.Ranked.Map ?? string.Empty,
                Eligible = dto.Ranked.Eligible,
            };
            if (dto.Ranked.Mode is not null) wire.Ranked.Mode = dto.Ranked.Mode;
        }

        // Null track samples are dropped, and heading is optional per sample.
        wire.Track.AddRange((dto.Track ?? [])
            .Where(s => s is not null)
            .Select(s =>
            {
                var sample = new PositionSampleDto { TMs = s.TMs, X = s.X, Y = s.Y };
                if (s.HeadingDeg.HasValue) sample.HeadingDeg = s.HeadingDeg.Value;
                return sample;
            }));

        // Null entries are dropped; a null kind travels as empty.
        wire.Events.AddRange((dto.Events ?? [])
            .Where(e => e is not null)
            .Select(e =>
            {
                var ev = new PositionEventDto
                {
                    TMs = e.TMs,
                    Kind = e.Kind ?? string.Empty,
                    X = e.X,
                    Y = e.Y,
                    FixDtMs = e.FixDtMs
                };
                // Spot and facing are optional sub-messages. Spot's strings fall back to empty.
                if (e.Spot is not null)
                    ev.Spot = new PositionSpotDto { Kind = e.Spot.Kind ?? string.Empty, Name = e.Spot.Name ?? string.Empty };
                if (e.Facing is not null)
                    ev.Facing = new PositionFacingDto
                    {
                        HeadingDeg = e.Facing.HeadingDeg,
                        SpreadDeg = e.Facing.SpreadDeg,
                        Samples = e.Facing.Samples,
                        FromMs = e.Facing.FromMs
                    };
                return ev;
            }));

        wire.Rounds.AddRange((dto.Rounds ?? [])
            .Where(r => r is not null)
            .Select(r =>
            {
                // Round bounds are required. Side, planted and live start are optional.
                var round = new PositionRoundDto { N = r.N, StartMs = r.StartMs, EndMs = r.EndMs };
                if (r.Side is not null) round.Side = r.Side;
                if (r.Planted.HasValue) round.Planted = r.Planted.Value;
                if (r.LiveStartMs.HasValue) round.LiveStartMs = r.LiveStartMs.Value;
                return round;
            }));

        // Both dot lists drop null entries and fall back to an empty kind.
        wire.Dots.AddRange((dto.Dots ?? [])
            .Where(d => d is not null)
            .Select(d => new PositionDotDto { TMs = d.TMs, Kind = d.Kind ?? string.Empty, X = d.X, Y = d.Y }));

        wire.DotsBearing.AddRange((dto.DotsBearing ?? [])
            .Where(d => d is not null)
            .Select(d => new PositionDotBearingDto { TMs = d.TMs, Kind = d.Kind ?? string.Empty, BearingDeg = d.BearingDeg }));

        // The four extents are required once the block exists. The slopes are optional one by one.
        if (dto.MinimapVisible is not null)
        {
            wire.MinimapVisible = new PositionsVisibleAreaDto
            {
                Ahead = dto.MinimapVisible.Ahead,
                Behind = dto.MinimapVisible.Behind,
                Left = dto.MinimapVisible.Left,
                Right = dto.MinimapVisible.Right
            };
            if (dto.MinimapVisible.AheadSlope is not null) wire.MinimapVisible.AheadSlope = dto.MinimapVisible.AheadSlope.Value;
            if (dto.MinimapVisible.BehindSlope is not null) wire.MinimapVisible.BehindSlope = dto.MinimapVisible.BehindSlope.Value;
            // The arrow position and scale are copied as an all-or-none group of four. For
            // example, ArrowX and ArrowY set but UnitsPerPxY null leaves all four unset.
            if (dto.MinimapVisible.ArrowX is not null && dto.MinimapVisible.ArrowY is not null
                && dto.MinimapVisible.UnitsPerPxX is not null && dto.MinimapVisible.UnitsPerPxY is not null)
            {
                wire.MinimapVisible.ArrowX = dto.MinimapVisible.ArrowX.Value;
                wire.MinimapVisible.ArrowY = dto.MinimapVisible.ArrowY.Value;
                wire.MinimapVisible.UnitsPerPxX = dto.MinimapVisible.UnitsPerPxX.Value;
                wire.MinimapVisible.UnitsPerPxY = dto.MinimapVisible.UnitsPerPxY.Value;
            }
        }

        // A null Hill becomes empty. Next hill, time on hill and the two point totals are
        // optional.
        wire.Hills.AddRange((dto.Hills ?? [])
            .Where(h => h is not null)
            .Select(h =>
            {
                var hill = new PositionHillDto { N = h.N, Hill = h.Hill ?? string.Empty, StartMs = h.StartMs, EndMs = h.EndMs };
                if (h.NextHill is not null) hill.NextHill = h.NextHill;
                if (h.OnSeconds.HasValue) hill.OnSeconds = h.OnSeconds.Value;
                if (h.PointsTeam.HasValue) hill.PointsTeam = h.PointsTeam.Value;
                if (h.PointsEnemy.HasValue) hill.PointsEnemy = h.PointsEnemy.Value;
                // The stack block is optional, and its Share is optional within it.
                if (h.Stack is not null)
                {
                    hill.Stack = new PositionHillStackDto { KeyMs = h.Stack.KeyMs, RemainingMs = h.Stack.RemainingMs, Count = h.Stack.Count };
                    if (h.Stack.Share.HasValue) hill.Stack.Share = h.Stack.Share.Value;
                }
                return hill;
            }));

        return wire;
    }

    /// <summary>
    /// Every nullable service field is checked and only written when set, so
    /// null stays absent on the wire. A missing score kind defaults to "points".
    /// </summary>
    private static ScoreTimelineDto MapScoreTimeline(VelveNo.Models.DTO.Coaching.ScoreTimelineDto dto)
    {
        // MatchStartMs and JoinedInProgress are always written. Limit, end and final source are
        // optional.
        var timeline = new ScoreTimelineDto
        {
            ScoreKind = dto.ScoreKind ?? "points",
            MatchStartMs = dto.MatchStartMs,
            JoinedInProgress = dto.JoinedInProgress
        };

        if (dto.ScoreLimit.HasValue) timeline.ScoreLimit = dto.ScoreLimit.Value;
        if (dto.MatchEndMs.HasValue) timeline.MatchEndMs = dto.MatchEndMs.Value;
        if (dto.FinalSource is not null) timeline.FinalSource = dto.FinalSource;

        // Team, opponent, clock and objective clock share the same point shape.
        timeline.Team.AddRange((dto.Team ?? [])
            .Select(p => new ScorePointDto { TMs = p.TMs, Value = p.Value }));
        timeline.Opponent.AddRange((dto.Opponent ?? [])
            .Select(p => new ScorePointDto { TMs = p.TMs, Value = p.Value }));
        timeline.Clock.AddRange((dto.Clock ?? [])
            .Select(p => new ScorePointDto { TMs = p.TMs, Value = p.Value }));
        timeline.ObjectiveClock.AddRange((dto.ObjectiveClock ?? [])
            .Select(p => new ScorePointDto { TMs = p.TMs, Value = p.Value }));

        // A null mark kind becomes empty. Label and round are optional.
        timeline.Marks.AddRange((dto.Marks ?? [])
            .Select(m =>
            {
                var mark = new TimelineMarkDto { TMs = m.TMs, Kind = m.Kind ?? string.Empty };
                if (m.Label is not null) mark.Label = m.Label;
                if (m.Round.HasValue) mark.Round = m.Round.Value;
                return mark;
            }));

        // Segments drop null entries before MapSegment, which expects a non-null source.
        timeline.Segments.AddRange((dto.Segments ?? [])
            .Where(s => s is not null)
            .Select(MapSegment));

        return timeline;
    }

    /// <summary>
    /// Every nullable service field is checked and only written when set, so
    /// null stays absent on the wire. A null "you" maps to zero kills/deaths.
    /// </summary>
    private static TimelineSegmentDto MapSegment(VelveNo.Models.DTO.Coaching.TimelineSegmentDto dto)
    {
        // For example, ScoreApprox true with ScoreTeam null is sent as false, since there is no
        // score to qualify. A null You still produces a You message with zero kills and deaths.
        var segment = new TimelineSegmentDto
        {
            Kind = dto.Kind ?? string.Empty,
            Index = dto.Index,
            Label = dto.Label ?? string.Empty,
            StartMs = dto.StartMs,
            EndMs = dto.EndMs,
            Result = dto.Result ?? string.Empty,
            Confidence = dto.Confidence ?? string.Empty,
            // Approximate only when there is a team score to qualify.
            ScoreApprox = dto.ScoreApprox && dto.ScoreTeam.HasValue,
            You = new TimelineSegmentYouDto
            {
                Kills = dto.You?.Kills ?? 0,
                Deaths = dto.You?.Deaths ?? 0
            }
        };

        if (dto.ScoreTeam.HasValue) segment.ScoreTeam = dto.ScoreTeam.Value;
        if (dto.ScoreOpponent.HasValue) segment.ScoreOpponent = dto.ScoreOpponent.Value;
        if (dto.Side is not null) segment.Side = dto.Side;

        // FirstBlood and time on objective are optional inside You.
        if (dto.You?.FirstBlood is not null) segment.You.FirstBlood = dto.You.FirstBlood;
        if (dto.You?.TimeOnObjectiveMs is { } onObjective) segment.You.TimeOnObjectiveMs = onObjective;

        // Null segment events are dropped, and a null kind becomes empty.
        segment.Events.AddRange((dto.Events ?? [])
            .Where(e => e is not null)
            .Select(e => new TimelineSegmentEventDto { Kind = e.Kind ?? string.Empty, TMs = e.TMs }));

        return segment;
    }

    private static ReviewRailDto MapReviewRail(VelveNo.Models.DTO.Coaching.ReviewRailDto dto)
    {
        // A null NarrativeStatus becomes empty, and the narrative text is optional.
        var railDto = new ReviewRailDto { NarrativeStatus = dto.NarrativeStatus ?? string.Empty };
        if (dto.NarrativeText is not null) railDto.NarrativeText = dto.NarrativeText;
        // A grade block always has a letter and version. Verdict text and disclosure are optional,
        // and a null basis list adds nothing.
        if (dto.Grade is not null)
        {
            railDto.Grade = new GradeDto
            {
                Letter = dto.Grade.Letter,
                GradeVersion = dto.Grade.GradeVersion
            };
            if (dto.Grade.VerdictText is not null) railDto.Grade.VerdictText = dto.Grade.VerdictText;
            if (dto.Grade.GradeDisclosure is not null) railDto.Grade.GradeDisclosure = dto.Grade.GradeDisclosure;
            railDto.Grade.VerdictBasis.AddRange(dto.Grade.VerdictBasis ?? []);
        }

        // Goal identity, target and outcome are copied directly. A null State becomes empty.
        railDto.Goals.AddRange((dto.Goals ?? []).Select(g =>
        {
            var wire = new GoalResultDto
            {
                GoalId = g.GoalId,
                MetricId = g.MetricId,
                SkillArea = g.SkillArea,
                Comparator = g.Comparator,
                TargetValue = g.TargetValue,
                TargetProvenance = g.TargetProvenance,
                Scope = g.Scope,
                Outcome = g.Outcome,
                State = g.State ?? string.Empty
            };
            if (g.ValueThisMatch.HasValue) wire.ValueThisMatch = g.ValueThisMatch.Value;
            if (g.Reason is not null) wire.Reason = g.Reason;
            if (g.SampleCount.HasValue) wire.SampleCount = g.SampleCount.Value;
            if (g.SampleNoun is not null) wire.SampleNoun = g.SampleNoun;
            // Pool facts are written only when the service set them.
            if (g.PooledValue.HasValue) wire.PooledValue = g.PooledValue.Value;
            if (g.PoolMatches.HasValue) wire.PoolMatches = g.PoolMatches.Value;
            if (g.PoolSamples.HasValue) wire.PoolSamples = g.PoolSamples.Value;
            if (g.PoolMinMatches.HasValue) wire.PoolMinMatches = g.PoolMinMatches.Value;
            if (g.PoolMinSamples.HasValue) wire.PoolMinSamples = g.PoolMinSamples.Value;
            // GoalStatus is always written.
            wire.GoalStatus = g.GoalStatus ?? string.Empty;
            if (g.ModeId is not null) wire.ModeId = g.ModeId;
            return wire;
        }));

        // Core insight fields are copied directly. Metric, provenance and tone are optional.
        railDto.Insights.AddRange((dto.Insights ?? []).Select(i =>
        {
            var insight = new CoachInsightDto
            {
                InsightId = i.InsightId,
                Key = i.Key,
                SkillArea = i.SkillArea,
                Severity = i.Severity,
                TemplateText = i.TemplateText
            };
            if (i.MetricId is not null) insight.MetricId = i.MetricId;
            if (i.Provenance is not null) insight.Provenance = i.Provenance;
            if (i.Tone is not null) insight.Tone = i.Tone;
            // Spans and annotations fall back to empty. An annotation's duration and text are
            // optional.
            insight.Spans.AddRange((i.Spans ?? []).Select(s => new SpanDto
            {
                StartMs = s.StartMs,
                EndMs = s.EndMs
            }));
            insight.Annotations.AddRange((i.Annotations ?? []).Select(a =>
            {
                var annotation = new AnnotationDto { Type = a.Type, TMs = a.TMs };
                if (a.DurationMs.HasValue) annotation.DurationMs = a.DurationMs.Value;
                if (a.Text is not null) annotation.Text = a.Text;
                return annotation;
            }));
            return insight;
        }));

        return railDto;
    }

    private static EngagementDto MapEngagementDto(VelveNo.Models.DTO.GameStats.EngagementDto dto)
    {
        // Derives per-fight counters from the outcome string: "kill" gives (1, 0), "death" gives
        // (0, 1), and anything else gives (0, 0). The match is case-sensitive, so "Kill" or a null
        // outcome also gives (0, 0).
        var (kills, deaths) = dto.Outcome switch
        {
            "kill" => (1, 0),
            "death" => (0, 1),
            _ => (0, 0)
        };

        // A null time-to-kill becomes 0 here. The service's BulletsFired and BulletsHit fill the
        // ShotsFired and ShotsHit fields.
        var response = new EngagementDto
        {
            StartMs = dto.StartMs,
            EndMs = dto.EndMs,
            Outcome = dto.Outcome ?? string.Empty,
            ReactionTimeMs = dto.ReactionTimeMs,
            TimeToKillMs = dto.TimeToKillMs ?? 0,
            AccuracyPct = dto.AccuracyPct,
            CenteringScore = dto.CenteringScore,
            ShotsFired = dto.BulletsFired,
            ShotsHit = dto.BulletsHit,
            Weapon = dto.Weapon ?? string.Empty,
            Kills = kills,
            Deaths = deaths
        };

        // Damage totals are optional, so unknown damage stays distinct from 0.
        if (dto.DamageDealt.HasValue)
        {
            response.DamageDealt = dto.DamageDealt.Value;
        }

        if (dto.DamageReceived.HasValue)
        {
            response.DamageReceived = dto.DamageReceived.Value;
        }

        return response;
    }

    /// <summary>
    /// Name, class and usage count are always written. The service's AvgTTKMs fills AvgTtkMs.
    /// </summary>
    private static WeaponStatsDto MapWeaponStatsDto(VelveNo.Models.DTO.GameStats.WeaponStatsDto dto)
    {
        var response = new WeaponStatsDto
        {
            WeaponName = dto.WeaponName,
            WeaponClass = dto.WeaponClass,
            UsageCount = dto.UsageCount
        };

        // Optional: a weapon without a ratio leaves KdRatio unset.
        if (dto.KdRatio.HasValue)
        {
            response.KdRatio = dto.KdRatio.Value;
        }

        if (dto.AvgReactionMs.HasValue)
        {
            response.AvgReactionMs = dto.AvgReactionMs.Value;
        }

        if (dto.AvgTTKMs.HasValue)
        {
            response.AvgTtkMs = dto.AvgTTKMs.Value;
        }

        // Totals: left unset when null, so the client can tell "no data"
        // from zero.
        if (dto.Kills.HasValue)
        {
            response.TotalKills = dto.Kills.Value;
        }

        if (dto.Deaths.HasValue)
        {
            response.TotalDeaths = dto.Deaths.Value;
        }

        // The rest of the weapons page: emitted only when the service says
        // they're knowable, so null keeps the client's placeholder instead of
        // zeroing a real number.
        if (dto.HitRatePct.HasValue)
            response.HitRatePct = dto.HitRatePct.Value;

        if (dto.ShotsFired.HasValue)
            response.ShotsFired = dto.ShotsFired.Value;

        if (dto.HeadshotRatePct.HasValue)
            response.HeadshotRatePct = dto.HeadshotRatePct.Value;

        if (dto.GunfightsWon.HasValue)
            response.GunfightsWon = dto.GunfightsWon.Value;

        if (dto.GunfightsLost.HasValue)
            response.GunfightsLost = dto.GunfightsLost.Value;

        if (dto.GunfightWinRatePct.HasValue)
            response.GunfightWinRatePct = dto.GunfightWinRatePct.Value;

        return response;
    }

    private static MapStatsDto MapMapStatsDto(VelveNo.Models.DTO.GameStats.MapStatsDto dto)
    {
        // The service's ThumbnailUrl is sent as ImageUrl. Matches, win rate and the win, loss and
        // draw counts are always written.
        var response = new MapStatsDto
        {
            MapName = dto.MapName,
            MatchesPlayed = dto.MatchesPlayed,
            WinRate = dto.WinRate,
            ImageUrl = dto.ThumbnailUrl ?? string.Empty,
            Wins = dto.Wins,
            Losses = dto.Losses,
            Draws = dto.Draws
        };

        response.LastResults.AddRange(dto.LastResults ?? []);

        // LastPlayedIso normalises the timestamp to a UTC round-trip string.
        if (dto.LastPlayedUtc.HasValue)
        {
            response.LastPlayedUtc = LastPlayedIso(dto.LastPlayedUtc.Value);
        }

        // Recent matches and the per-mode breakdown both fall back to empty lists.
        response.LastMatches.AddRange((dto.LastMatches ?? []).Select(MapStatsMatchRef));
        response.ByMode.AddRange((dto.ByMode ?? []).Select(MapModeRecord));

        // The service's AvgKD fills KdRatio.
        if (dto.AvgKD.HasValue)
        {
            response.KdRatio = dto.AvgKD.Value;
        }

        if (dto.AvgReactionMs.HasValue)
        {
            response.AvgReactionMs = dto.AvgReactionMs.Value;
        }

        if (dto.AvgCenteringScore.HasValue)
        {
            response.AvgCenteringScore = dto.AvgCenteringScore.Value;
        }

        return response;
    }

    // Compact match reference → wire, shared by the map, map-mode and mode
    // mappings.
    private static StatsMatchRefDto MapStatsMatchRef(VelveNo.Models.DTO.GameStats.StatsMatchRefDto dto) =>
        new()
        {
            MatchId = dto.MatchId ?? string.Empty,
            Result = dto.Result ?? string.Empty,
            Mode = dto.Mode ?? string.Empty,
            MapName = dto.MapName ?? string.Empty,
            Score = dto.Score ?? string.Empty,
            StartedUtc = LastPlayedIso(dto.StartedAtUtc)
        };

    /// <summary>
    /// One mode's record within a map. A null mode name becomes empty.
    /// </summary>
    private static MapModeRecordDto MapModeRecord(VelveNo.Models.DTO.GameStats.MapModeRecordDto dto)
    {
        var response = new MapModeRecordDto
        {
            ModeName = dto.Mode ?? string.Empty,
            MatchesPlayed = dto.MatchesPlayed,
            WinRate = dto.WinRate,
            Wins = dto.Wins,
            Losses = dto.Losses,
            Draws = dto.Draws
        };

        if (dto.AvgKD.HasValue)
        {
            response.KdRatio = dto.AvgKD.Value;
        }

        response.LastResults.AddRange(dto.LastResults ?? []);
        response.LastMatches.AddRange((dto.LastMatches ?? []).Select(MapStatsMatchRef));

        if (dto.LastPlayedUtc.HasValue)
        {
            response.LastPlayedUtc = LastPlayedIso(dto.LastPlayedUtc.Value);
        }

        return response;
    }

    private static ModeStatsDto MapModeStatsDto(VelveNo.Models.DTO.GameStats.ModeStatsDto dto)
    {
        // Matches, win rate and record are always written. Accuracy, reaction and engagement
        // totals are optional.
        var response = new ModeStatsDto
        {
            ModeName = dto.Mode,
            MatchesPlayed = dto.MatchesPlayed,
            WinRate = dto.WinRate,
            IconUrl = dto.IconUrl ?? string.Empty,
            Wins = dto.Wins,
            Losses = dto.Losses,
            Draws = dto.Draws
        };

        response.LastResults.AddRange(dto.LastResults ?? []);

        if (dto.LastPlayedUtc.HasValue)
        {
            response.LastPlayedUtc = LastPlayedIso(dto.LastPlayedUtc.Value);
        }

        response.LastMatches.AddRange((dto.LastMatches ?? []).Select(MapStatsMatchRef));

        if (dto.AvgKD.HasValue)
        {
            response.KdRatio = dto.AvgKD.Value;
        }

        if (dto.AvgAccuracyPct.HasValue)
        {
            response.AccuracyPct = dto.AvgAccuracyPct.Value;
        }

        if (dto.AvgReactionMs.HasValue)
        {
            response.AvgReactionMs = dto.AvgReactionMs.Value;
        }

        if (dto.TotalEngagements.HasValue)
        {
            response.TotalEngagements = dto.TotalEngagements.Value;
        }

        return response;
    }

    /// <summary>
    /// An Unspecified time is assumed to already be UTC and only relabelled. A Local time is
    /// converted, so 14:00 local at UTC+2 becomes 12:00Z. A Utc time is unchanged. By contrast,
    /// Date in the match summary and trend mappers is always relabelled as UTC.
    /// </summary>
    private static string LastPlayedIso(DateTime value) =>
        (value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime()).ToString("O");

    /// <summary>
    /// Unlike most mappers here, null averages become 0, so a trend point cannot show "no data"
    /// apart from a real zero.
    /// </summary>
    private static TrendDataPointDto MapTrendDataPointDto(VelveNo.Models.DTO.GameStats.TrendDataPointDto dto)
    {
        return new TrendDataPointDto
        {
            Date = DateTime.SpecifyKind(dto.Date, DateTimeKind.Utc).ToString("o"),
            KdRatio = dto.KdRatio ?? 0,
            AccuracyPct = dto.AccuracyPct ?? 0,
            ReactionMs = dto.ReactionMs ?? 0,
            WinRate = dto.WinRate ?? 0,
            CenteringScore = dto.CenteringScore ?? 0
        };
    }

    /// <summary>
    /// Server streaming. The auth check sits outside the try, and no entitlement check is made.
    /// Each progress report becomes one stream frame, and one final frame with Done = true carries
    /// the outcome. The match GUID is passed as received.
    /// </summary>
    public override async Task RestoreMatchMedia(
        RestoreMatchMediaRequest request,
        IServerStreamWriter<RestoreMatchMediaProgress> responseStream,
        ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();

        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

        var restoreService = scope.ServiceProvider.GetRequiredService<MatchMediaRestoreService>();
        try
        {
            // Each progress callback writes a frame carrying bytes done and total. The callback
            // returns the write's Task.
            var outcome = await restoreService.RestoreAsync(
                ResolveGame(request.Game),
                request.MatchGuid,
                p => responseStream.WriteAsync(new RestoreMatchMediaProgress
                {
                    BytesDone = p.BytesDone,
                    BytesTotal = p.BytesTotal
                }),
                ctx.CancellationToken);

            // The terminal frame is written after RestoreAsync returns. A null ErrorCode becomes
            // empty.
            await responseStream.WriteAsync(new RestoreMatchMediaProgress
            {
                Done = true,
                Success = outcome.Success,
                RestoredFiles = outcome.RestoredFiles,
                ErrorCode = outcome.ErrorCode ?? string.Empty
            });
        }
        catch (Exception ex) when (ex is not RpcException && !ctx.CancellationToken.IsCancellationRequested)
        {
            // Reached only for non-RPC failures while the call is not cancelled. After
            // cancellation, the original exception propagates unwrapped and unlogged.
            _logger.LogError(ex, "Failed to restore media for match {MatchGuid}", request.MatchGuid);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to restore match media: {ex.Message}"));
        }
    }

    /// <summary>
    /// Requires authentication and entitlement. The service's response is already the wire message
    /// and is returned unmapped. The GUID is forwarded as received, while the game is still
    /// resolved and validated.
    /// </summary>
    public override async Task<TriggerMatchAnalysisResponse> TriggerMatchAnalysis(
        TriggerMatchAnalysisRequest request,
        ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        try
        {
            if (!agentGate.IsAuthenticated || string.IsNullOrEmpty(agentGate.UserId))
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));

            // The PermissionDenied text here mentions match analysis, unlike the other entitlement
            // checks.
            if (!agentGate.EntitlementsOk)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "Premium subscription required for match analysis"));

            var response = await applicationService.TriggerMatchAnalysisAsync(
                ResolveGame(request.Game),
                request.MatchGuid,
                ctx.CancellationToken);

            _logger.LogInformation("Triggered analysis for match {MatchGuid} by user {UserId}",
                request.MatchGuid, agentGate.UserId);

            return response;
        }
        catch (RpcException)
        {
            // Rethrown as-is so Unauthenticated / PermissionDenied do not
            // surface as Internal.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to trigger analysis for match {MatchGuid}", request.MatchGuid);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to trigger match analysis: {ex.Message}"));
        }
    }

    /// <summary>
    /// The access check runs outside the try, so whatever it throws reaches the caller unwrapped.
    /// Inside the try, anything but cancellation becomes Internal.
    /// </summary>
    public override async Task<GetLocalRecordingStatesResponse> GetLocalRecordingStates(
        GetLocalRecordingStatesRequest request,
        ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);

        try
        {
            // No game is resolved in this handler. The requested GUIDs are copied into a new list
            // for each of the two service calls.
            var states = await applicationService.GetLocalRecordingStatesAsync(
                request.MatchGuids.ToList(), ctx.CancellationToken);

            var response = new GetLocalRecordingStatesResponse();
            // States are keyed by whatever GUID strings the service returns.
            foreach (var (guid, state) in states)
                response.States[guid] = state;

            // Resolved paths ride a companion map, not the state value.
            var paths = await applicationService.GetLocalRecordingPathsAsync(
                request.MatchGuids.ToList(), ctx.CancellationToken);
            // Paths go into LocalPaths, keyed the same way as States.
            foreach (var (guid, path) in paths)
                response.LocalPaths[guid] = path;

            return response;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to read local recording states for {Count} match(es)",
                request.MatchGuids.Count);
            // Unlike the other handlers, the status text omits ex.Message; the detail appears only
            // in the log.
            throw new RpcException(new Status(StatusCode.Internal, "Failed to read local recording states"));
        }
    }

    /// <summary>
    /// The object returned by the access check supplies LocalUserId. Game resolution happens before
    /// the try, so an InvalidArgument from it is not rewrapped as Internal.
    /// </summary>
    public override async Task<ListLocalMatchesResponse> ListLocalMatches(
        ListLocalMatchesRequest request,
        ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var applicationService = scope.ServiceProvider.GetRequiredService<IGameStatsApplicationService>();
        var agentGate = scope.ServiceProvider.GetRequiredService<IAgentGate>();

        // Local read access is required before the native read.
        var access = await LocalReadAccess.RequireAsync(scope.ServiceProvider, agentGate, ctx.CancellationToken);
        var game = ResolveGame(request.Game);
        try
        {
            // Limit is forwarded unchecked, so its handling is up to the application service.
            var list = await applicationService.ListLocalMatchesAsync(access.LocalUserId, game, request.Limit, ctx.CancellationToken);
            return MapListLocalMatchesResponse(list);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to list local matches for {Game}", game);
            throw new RpcException(new Status(StatusCode.Internal, "Failed to list local matches"));
        }
    }

    /// <summary>
    /// Mapping from the application result to its proto message — internal so
    /// the wire shape is reachable from unit tests.
    /// </summary>
    internal static ListLocalMatchesResponse MapListLocalMatchesResponse(LocalMatchList list)
    {
        // Totals are copied from the list as they are, independent of how many items Matches
        // holds.
        var response = new ListLocalMatchesResponse
        {
            LocalTotal = list.LocalTotal,
            UnsyncedTotal = list.UnsyncedTotal
        };

        foreach (var item in list.Matches)
        {
            // Optional proto3 scalars: only set on a recorded value, so a
            // legacy row (NULL column) leaves the field unset.
            var summary = new LocalMatchSummaryDto
            {
                MatchGuid = item.MatchGuid.ToString("D"),
                StartTime = item.StartTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                LobbyType = item.LobbyType,
                MapName = item.MapName,
                Mode = item.Mode,
                Result = item.Result,
                Score = item.Score,
                HasLocalVideo = item.HasLocalVideo
            };

            if (item.DurationMs is { } duration) summary.DurationMs = duration;
            if (item.ModeId is not null) summary.ModeId = item.ModeId;
            if (item.StartingSr is { } starting) summary.StartingSr = starting;
            if (item.EndingSr is { } ending) summary.EndingSr = ending;
            if (item.PrivateMatchClass is not null) summary.PrivateMatchClass = item.PrivateMatchClass;

            // Items keep the order of list.Matches.
            response.Matches.Add(summary);
        }

        return response;
    }
}
