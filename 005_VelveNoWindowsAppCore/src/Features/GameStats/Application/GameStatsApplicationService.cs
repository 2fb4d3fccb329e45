/*
 * Serves match detail, match reviews, aggregate stats and analysis requests to the desktop UI by
 * combining a server API reached through HttpClient with local match records from the match
 * repository. Detail and review try the server copy when the session is online, fall back to the
 * stored local record, and overlay this device's on-disk file paths onto whichever copy they
 * return; catalog lookups replace raw map and mode keys with display names. Most stats routes are
 * built from a game id that must first pass a strict character check, and query values are
 * escaped. Single and batch analysis triggers first decline matches whose required raw recording
 * or manifest is neither on disk nor uploaded, then turn server responses and ProblemDetails
 * bodies into per-match outcomes and schedule any uploads the server is waiting for. Local-only
 * queries report recording presence and list unsynced matches, restricted to the signed-in or
 * given owner.
 */
using System.Net.Http.Json;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.Models.DTO.Coaching;
using VelveNo.Models.DTO.GameStats;
using VelveNo.Models.DTO;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.Core.Features.Coaching.Compute;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using PrivateMatchClasses = VelveNo.Core.Features.Coaching.Compute.PrivateMatchClasses;
using MatchFileInfo = VelveNo.Models.DTO.MatchFileInfo;
// The IPC contracts hold messages of the same names; these are the API's.
using EngagementDto = VelveNo.Models.DTO.GameStats.EngagementDto;
using MapStatsDto = VelveNo.Models.DTO.GameStats.MapStatsDto;
using MatchReviewDto = VelveNo.Models.DTO.Coaching.MatchReviewDto;
using MatchSummaryDto = VelveNo.Models.DTO.GameStats.MatchSummaryDto;
using ModeStatsDto = VelveNo.Models.DTO.GameStats.ModeStatsDto;
using TrendDataPointDto = VelveNo.Models.DTO.GameStats.TrendDataPointDto;
using WeaponCoverageDto = VelveNo.Models.DTO.GameStats.WeaponCoverageDto;
using WeaponStatsDto = VelveNo.Models.DTO.GameStats.WeaponStatsDto;

namespace VelveNo.WindowsApp.Core.Features.GameStats.Application
{
    /// <summary>
    /// Application service for Game Stats feature.
    /// Fetches historical match data and statistics from server API.
    /// Based on vision-backend Game Stats and Match Review domain models.
    /// Uses catalog display names for user-facing values (maps, modes, weapons).
    /// </summary>
    public sealed class GameStatsApplicationService : IGameStatsApplicationService
    {
        /// <summary>
        /// All routes passed to this client are relative, so every request resolves against its
        /// configured BaseAddress.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Source of local MatchRecord rows, looked up by GUID, plus the unsynced list and per-game
        /// counts used for local listings.
        /// </summary>
        private readonly IMatchRepository _matchRepository;
        /// <summary>
        /// SessionMode decides whether detail and review may call the server; UserGuid restricts
        /// every local lookup to the signed-in account, and with no user no local record is treated
        /// as the caller's.
        /// </summary>
        private readonly IIdentityContext _identityContext;
        private readonly ICatalogProvider _catalogProvider;
        /// <summary>
        /// Schedules the uploads a reserved analysis waits for, and diagnoses why a match's files
        /// are not ready when the server says so.
        /// </summary>
        private readonly IMatchUploadRecovery _uploadRecovery;
        private readonly Microsoft.Extensions.Logging.ILogger<GameStatsApplicationService> _logger;
        /// <summary>
        /// Built once in the constructor and reused both for request bodies and for reading every
        /// response.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Role string of the video file row; it selects the recording-gone versus manifest-gone
        /// codes and the VideoUrl mapping.
        /// </summary>
        private const string RawVideoRole = "raw";

        /// <summary>
        /// Runs a batch in two phases: a local pass that declines matches it can already rule out,
        /// then one POST carrying the rest. The returned Items list holds one entry per requested
        /// item, in request order, so the caller can match results by position even when items are
        /// declined or share a GUID.
        /// </summary>
        public async Task<AnalysisBatchResponse> TriggerMatchAnalysisBatchAsync(
            AnalysisBatchRequest request, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The 1 to 25 bound is checked on the raw count before any parsing, so invalid entries
            // still count toward it, and an empty list throws rather than returning an empty
            // response.
            var itemCount = request.Items.Count;
            if (itemCount < 1 || itemCount > 25)
            {
                throw new ArgumentException("Select between 1 and 25 matches.", nameof(request));
            }

            // QuotaRefreshRequired starts true and only a parsed server response replaces it, so
            // the early returns (all declined, request rejected, service error) still ask the
            // caller to refresh its quota view.
            var result = new AnalysisBatchResponse { QuotaRefreshRequired = true };
            var remoteRequest = new AnalysisBatchEnqueueRequestDto();
            // Maps position in the outgoing request to position in result.Items. Example: items
            // [bad GUID, A, B] give remoteIndices [1, 2], so the server's first answer is written
            // to result.Items[1] and its second to result.Items[2].
            var remoteIndices = new List<int>();
            for (var index = 0; index < request.Items.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var requested = request.Items[index];
                // The result entry is added before any validation, which keeps result.Items
                // aligned one-to-one with request.Items even for items that are declined and
                // skipped.
                var localResult = new AnalysisBatchItemResult { MatchGuid = requested.MatchGuid };
                result.Items.Add(localResult);
                // An unparsable GUID, or Guid.Empty, is reported as not synced and the item is
                // never forwarded.
                if (!Guid.TryParse(requested.MatchGuid, out var matchGuid) || matchGuid == Guid.Empty)
                {
                    Decline(localResult, "MatchNotSynced", "This match has not finished syncing yet.");
                    continue;
                }

                Guid? retryAttempt = null;
                // A retry attempt is optional; when present it must parse to a non-empty GUID,
                // otherwise the item is declined and nothing is sent for that match.
                if (requested.HasRetryAttemptId)
                {
                    if (!Guid.TryParse(requested.RetryAttemptId, out var attemptGuid) ||
                        attemptGuid == Guid.Empty)
                    {
                        Decline(localResult, "InvalidRetryAttempt",
                            "Refresh this match before confirming a retry.");
                        continue;
                    }
                    retryAttempt = attemptGuid;
                }

                // This lookup sits outside the try block below, so a repository failure propagates
                // to the caller instead of becoming a per-item failure.
                var match = await _matchRepository.GetByGuidAsync(matchGuid, ct);
                // Same local gate as the single-match trigger: null means either the files are
                // fine or this device has no verdict, and in both cases the server decides.
                var missingRole = KnownMissingAnalysisRole(match);
                if (missingRole != null)
                {
                    Decline(localResult, missingRole == RawVideoRole ? "RecordingGone" : "ManifestGone",
                        MissingAnalysisRoleMessage(missingRole));
                    continue;
                }

                // Only items reaching this point are forwarded, in the same relative order as the
                // request; the response check below relies on that order.
                remoteIndices.Add(index);
                remoteRequest.Items.Add(new AnalysisBatchItemRequestDto
                {
                    MatchGuid = matchGuid,
                    RetryAttemptId = retryAttempt
                });
            }
            // When every item was declined no request is sent and the response carries only
            // locally decided entries.
            if (remoteRequest.Items.Count == 0)
            {
                return result;
            }

            try
            {
                // One POST carries all forwarded items; the using declaration disposes the
                // response whichever branch returns.
                using var response = await _httpClient.PostAsJsonAsync(
                    "api/analysis/enqueue-batch", remoteRequest, _jsonOptions, ct);
                // A rejection fails every forwarded item with the server's ProblemDetails text,
                // while locally declined items keep their ineligible outcome.
                if (!response.IsSuccessStatusCode)
                {
                    var (detail, _) = await ReadProblemDetailsAsync(response, ct);
                    FailForwardedItems(remoteIndices, result, "RequestRejected", detail);
                    return result;
                }

                // A null body throws here and is turned into ServiceError results by the general
                // catch below.
                var remote = await response.Content.ReadFromJsonAsync<AnalysisBatchEnqueueResponseDto>(_jsonOptions, ct)
                    ?? throw new InvalidOperationException("Empty batch response");
                // Results are mapped by position, so the response must have the same count and the
                // same GUID at each index; any mismatch is treated as unconfirmed rather than
                // attaching a result to the wrong match.
                if (remote.Items.Count != remoteRequest.Items.Count ||
                    remote.Items.Where((item, index) =>
                        item.MatchGuid != remoteRequest.Items[index].MatchGuid).Any())
                {
                    throw new InvalidOperationException("Batch response did not match the ordered selection");
                }

                // Quota figures are copied only when the server sends them, so absent values leave
                // the response's own defaults in place.
                result.AcceptedCount = remote.AcceptedCount;
                if (remote.MonthlyLimit.HasValue) result.MonthlyLimit = remote.MonthlyLimit.Value;
                if (remote.UsedThisMonth.HasValue) result.UsedThisMonth = remote.UsedThisMonth.Value;
                if (remote.Remaining.HasValue) result.Remaining = remote.Remaining.Value;
                result.QuotaRefreshRequired = remote.QuotaRefreshRequired;
                // A default timestamp becomes an empty string; any other value is written in the
                // ISO 8601 round-trip format.
                result.PeriodEndUtc = remote.PeriodEndUtc == default ? "" : remote.PeriodEndUtc.ToString("O");
                // Caches the scheduling outcome per match GUID, so a match selected twice in one
                // batch calls RequestUploadsAsync once and both entries report the same result.
                var uploadScheduling = new Dictionary<Guid, bool>();
                for (var index = 0; index < remote.Items.Count; index++)
                {
                    var item = remote.Items[index];
                    var localResult = result.Items[remoteIndices[index]];
                    localResult.Status = item.Status;
                    localResult.Outcome = item.Outcome;
                    // Detail and AttemptId overwrite the local entry only when the server supplies
                    // them; UploadRoles are appended as given.
                    if (item.Detail != null) localResult.Detail = item.Detail;
                    if (item.AttemptId.HasValue) localResult.AttemptId = item.AttemptId.Value.ToString();
                    localResult.UploadRoles.AddRange(item.UploadRoles);
                    localResult.QueueSendFailed = item.QueueSendFailed;
                    // The or here is a pattern combinator, so this reads Status is ("accepted" or
                    // "already_queued"); only reserved items still waiting for files get uploads
                    // scheduled.
                    if (item.Outcome is "AwaitingUpload" &&
                        item.Status is "accepted" or "already_queued")
                    {
                        if (!uploadScheduling.TryGetValue(item.MatchGuid, out var scheduled))
                        {
                            try
                            {
                                await _uploadRecovery.RequestUploadsAsync(item.MatchGuid, item.UploadRoles, ct);
                                scheduled = true;
                            }
                            catch (Exception exception) when (exception is not OperationCanceledException)
                            {
                                // Scheduling failures other than cancellation are logged and
                                // recorded as false; they neither undo the server reservation nor
                                // stop the rest of the batch.
                                _logger.LogError(exception,
                                    "Batch analysis reserved match {MatchGuid}, but upload scheduling failed",
                                    item.MatchGuid);
                                scheduled = false;
                            }
                            uploadScheduling[item.MatchGuid] = scheduled;
                        }

                        // An item whose scheduling failed keeps the server's status but gets the
                        // flag and a retry hint, because its analysis slot is already reserved.
                        localResult.UploadSchedulingFailed = !scheduled;
                        if (!scheduled)
                        {
                            localResult.Detail =
                                "Analysis is reserved, but uploads could not start. Retry this item's upload request.";
                        }
                    }
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it rather than ServiceError results.
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Batch analysis request could not be confirmed");
                // Any other failure after sending, including a bad or mismatched body, leaves the
                // server state unknown, so forwarded items fail with a message asking for a queue
                // refresh before retrying.
                FailForwardedItems(remoteIndices, result, "ServiceError",
                    "The request could not be confirmed. Refresh the analysis queue before retrying.");
                return result;
            }
        }

        /// <summary>
        /// Marks only the forwarded positions as failed, overwriting any status already copied from
        /// the server; locally declined entries are left untouched.
        /// </summary>
        private static void FailForwardedItems(
            List<int> remoteIndices, AnalysisBatchResponse result, string outcome, string detail)
        {
            foreach (var index in remoteIndices)
            {
                var item = result.Items[index];
                item.Status = "failed";
                item.Outcome = outcome;
                item.Detail = detail;
            }
        }

        /// <summary>
        /// Status "ineligible" marks items decided locally, distinct from "failed", which
        /// FailForwardedItems uses for forwarded ones.
        /// </summary>
        private static void Decline(
            AnalysisBatchItemResult item, string outcome, string detail)
        {
            item.Status = "ineligible";
            item.Outcome = outcome;
            item.Detail = detail;
        }

        /// <summary>
        /// Every dependency is required; a null argument throws at construction instead of failing
        /// on first use.
        /// </summary>
        public GameStatsApplicationService(
            HttpClient httpClient,
            IMatchRepository matchRepository,
            IIdentityContext identityContext,
            ICatalogProvider catalogProvider,
            IMatchUploadRecovery uploadRecovery,
            Microsoft.Extensions.Logging.ILogger<GameStatsApplicationService> logger)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _matchRepository = matchRepository ?? throw new ArgumentNullException(nameof(matchRepository));
            _identityContext = identityContext ?? throw new ArgumentNullException(nameof(identityContext));
            _catalogProvider = catalogProvider ?? throw new ArgumentNullException(nameof(catalogProvider));
            _uploadRecovery = uploadRecovery ?? throw new ArgumentNullException(nameof(uploadRecovery));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // CamelCase names with compact output; the same instance serves every serialization
            // and deserialization in this class.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };
        }

        /// <summary>
        /// Server route prefix for a supported game's match-stats surface.
        /// Process-tracker sessions key match stats by the parser game id
        /// ("cod-bo7"); the BO7 server routes stay mounted under /api/cod-bo7.
        /// </summary>
        private static string StatsApiPrefix(string gameId)
        {
            // Validation runs before any route is built, so callers get an ArgumentException for a
            // bad id before a request is made.
            if (!IsGameId(gameId))
            {
                throw new ArgumentException($"'{gameId}' is not a game id", nameof(gameId));
            }

            // One game id keeps its own fixed route; every other valid id goes under the generic
            // path, so "my-game" becomes "api/games/my-game".
            return gameId == "cod-bo7" ? "api/cod-bo7" : $"api/games/{gameId}";
        }

        /// <summary>
        /// A game id is [a-z0-9-]{1,64} (client registry game_id contract); because it is validated
        /// here, the following path interpolation cannot introduce path traversal or odd routes.
        /// </summary>
        internal static bool IsGameId(string gameId) =>
            !string.IsNullOrEmpty(gameId) &&
            gameId.Length <= 64 &&
            gameId.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

        /// <summary>
        /// GETs a server URL, returning null without any request when the session is an
        /// offline session - the caller then answers from local data only, which keeps the
        /// "no server requests" guarantee. Online sessions pass through unchanged.
        /// </summary>
        private async Task<HttpResponseMessage?> GetUnlessOfflineAsync(string url, CancellationToken ct)
        {
            // Only detail and review go through this gate; a null return means no request was
            // made, and those callers treat it like a remote miss.
            if (_identityContext.SessionMode == SessionMode.OfflineSession)
            {
                _logger.LogDebug("Offline session: answering from local data, the server is not asked ({Url})", url);
                return null;
            }

            // Online sessions get the raw response, error statuses included; status handling is
            // left to the caller.
            return await _httpClient.GetAsync(url, ct);
        }

        /// <summary>
        /// Validates a match GUID supplied by the UI before it is interpolated into a request URL
        /// (reverses the dynamic-URL SSRF shape closed in the Tauri port). A Guid round-trips with the
        /// hyphenated "D" format server routes expect.
        /// </summary>
        private static Guid RequireMatchGuid(string matchGuid)
        {
            // Guid.TryParse accepts several text forms (hyphenated, braced, 32 plain digits);
            // callers format the result with D, so a braced input still yields a lowercase
            // hyphenated route segment.
            if (!Guid.TryParse(matchGuid, out var guid))
            {
                throw new ArgumentException($"'{matchGuid}' is not a match GUID", nameof(matchGuid));
            }

            return guid;
        }
        
        /// <inheritdoc />
        public async Task<MatchSummaryDto?> GetMatchDetailAsync(
            string gameId,
            string matchGuid,
            CancellationToken ct = default)
        {
            // Returns the server copy when there is one, otherwise the local record. Remote errors
            // only downgrade to local data, while failures outside the inner try (bad GUID or game
            // id, catalog or repository errors) are logged and rethrown.
            try
            {
                _logger.LogDebug("Fetching match detail for {MatchGuid} ({GameId}) - checking local and remote", matchGuid, gameId);
                // Both validations run before any lookup, so an invalid GUID or game id throws
                // ArgumentException out through the outer catch.
                var guid = RequireMatchGuid(matchGuid);
                var apiPrefix = StatsApiPrefix(gameId);

                // Fetch catalog for display name lookups (non-blocking - continue if unavailable)
                var catalog = await _catalogProvider.GetCatalogAsync(gameId, ct);
                // A null catalog is tolerated: local mapping falls back to raw names and a remote
                // match keeps its raw keys; an exception from the provider still reaches the outer
                // catch.
                if (catalog == null)
                {
                    _logger.LogWarning("Catalog not available for {GameId}, proceeding without display name/URL enrichment", gameId);
                }

                // First, try to get from local SQLite (for synced matches)
                MatchSummaryDto? localMatch = null;
                // The local record is fetched even when the remote copy will win, because its file
                // paths are overlaid onto the remote result.
                var localRecord = await FindLocalMatchAsync(gameId, matchGuid, ct);
                if (localRecord != null)
                {
                    localMatch = MapLocalMatchToDto(localRecord, catalog);
                    _logger.LogDebug("Found match {MatchGuid} in local SQLite", matchGuid);
                }
                
                // Also try remote if we have network (may have newer data)
                MatchSummaryDto? remoteMatch = null;
                // The filter on the catch below lets exceptions through once the token is
                // cancelled, so cancellation reaches the caller while other network or parse
                // failures only fall back to local data.
                try
                {
                    // Offline sessions get null here, so remoteMatch stays null and the local copy
                    // is returned.
                    var response = await GetUnlessOfflineAsync($"{apiPrefix}/matches/{guid:D}", ct);
                    
                    if (response != null && response.IsSuccessStatusCode)
                    {
                        // A success whose body deserializes to null also leaves remoteMatch null
                        // and falls back to local.
                        remoteMatch = await response.Content.ReadFromJsonAsync<MatchSummaryDto>(_jsonOptions, ct);
                        
                        // Enrich remote match with catalog display names
                        if (remoteMatch != null && catalog != null)
                        {
                            EnrichMatchWithCatalogData(remoteMatch, catalog);
                            _logger.LogDebug("Found match {MatchGuid} in remote API", matchGuid);
                        }
                    }
                    else if (response != null && response.StatusCode != HttpStatusCode.NotFound)
                    {
                        // 404 is not logged because an unsynced match is unknown remotely; other
                        // statuses are logged but still fall back to local.
                        _logger.LogWarning("API returned {StatusCode} for match {MatchGuid} - will use local if available", 
                            response.StatusCode, matchGuid);
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Network failure - fall back to local data.
                    _logger.LogWarning(ex, "Could not fetch remote match {MatchGuid} ({Error}) - will use local if available",
                        matchGuid, ex.GetType().Name);
                }

                // Merge local file paths into remote match if we have both
                if (remoteMatch != null && localRecord != null)
                {
                    // Remote data lacks this device's paths; the overlay adds them without
                    // replacing the server's statistics.
                    OverlayLocalFiles(remoteMatch, localRecord);
                }

                // The remote copy wins whenever both exist; null means the match was found in
                // neither place.
                var result = remoteMatch ?? localMatch;
                if (result != null)
                {
                    _logger.LogInformation("Returning match {MatchGuid} from {Source}", 
                        matchGuid, remoteMatch != null ? "remote API" : "local SQLite");
                }
                else
                {
                    _logger.LogWarning("Match {MatchGuid} not found in local or remote", matchGuid);
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch match detail for {MatchGuid}", matchGuid);
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<MatchReviewDto?> GetMatchReviewAsync(
            string gameId,
            string matchGuid,
            CancellationToken ct = default)
        {
            // Same remote-then-local order as GetMatchDetailAsync, but a missing remote review is
            // replaced by one built from the local record, and every non-success status is logged
            // at debug level only.
            try
            {
                _logger.LogDebug("Fetching match review for {MatchGuid} ({GameId})", matchGuid, gameId);
                var guid = RequireMatchGuid(matchGuid);
                var apiPrefix = StatsApiPrefix(gameId);

                // Unlike detail, a null catalog is not logged here; it only skips enrichment.
                var catalog = await _catalogProvider.GetCatalogAsync(gameId, ct);
                var localRecord = await FindLocalMatchAsync(gameId, matchGuid, ct);
                MatchReviewDto? review = null;
                try
                {
                    var response = await GetUnlessOfflineAsync($"{apiPrefix}/matches/{guid:D}/review", ct);
                    if (response != null && response.IsSuccessStatusCode)
                    {
                        review = await response.Content.ReadFromJsonAsync<MatchReviewDto>(_jsonOptions, ct);
                        if (review != null && catalog != null)
                        {
                            // Only the header is a match summary, so only it receives display
                            // names.
                            EnrichMatchWithCatalogData(review.Header, catalog);
                        }
                    }
                    else if (response != null)
                    {
                        _logger.LogDebug("API returned {StatusCode} for match review {MatchGuid} - using local-only review if available",
                            response.StatusCode, matchGuid);
                    }
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Network failure - fall back to local data.
                    _logger.LogDebug(ex, "Could not fetch match review {MatchGuid} ({Error}) - using local-only review if available",
                        matchGuid, ex.GetType().Name);
                }

                if (review == null)
                {
                    if (localRecord == null)
                    {
                        _logger.LogWarning("Match review {MatchGuid} not found in local or remote", matchGuid);
                        return null;
                    }

                    // The fallback carries only a locally mapped header with ReviewVersion 0 and
                    // no server review content.
                    return new MatchReviewDto
                    {
                        Header = MapLocalMatchToDto(localRecord, catalog),
                        ReviewVersion = 0
                    };
                }

                if (localRecord != null)
                {
                    // The header of a remote review gets the same local file overlay as a detail
                    // response.
                    OverlayLocalFiles(review.Header, localRecord);
                }

                return review;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch match review for {MatchGuid}", matchGuid);
                throw;
            }
        }

        /// <summary>
        /// Returns a record only when a user is signed in, the GUID parses, and the stored match
        /// belongs to that user and to the same canonical game; every other case returns null and
        /// callers treat the match as absent locally.
        /// </summary>
        private async Task<MatchRecord?> FindLocalMatchAsync(string gameId, string matchGuid, CancellationToken ct)
        {
            if (_identityContext.UserGuid is null || !Guid.TryParse(matchGuid, out var guid))
            {
                return null;
            }

            var match = await _matchRepository.GetByGuidAsync(guid, ct);
            // For a missing record match?.UserGuid is null, which fails the comparison and
            // short-circuits before match.Game is read.
            return match?.UserGuid == _identityContext.UserGuid.Value && IsSameGame(match.Game, gameId)
                ? match
                : null;
        }

        /// <summary>
        /// Blank stored ids never match; otherwise both sides pass through the same canonicalizer,
        /// so different spellings that canonicalize alike compare equal.
        /// </summary>
        private static bool IsSameGame(string? storedGame, string gameId) =>
            !string.IsNullOrWhiteSpace(storedGame) &&
            GameIdCanonicalizer.Canonicalize(storedGame) == GameIdCanonicalizer.Canonicalize(gameId);

        /// <summary>
        /// Checks the file system on each call; null or empty paths count as absent without
        /// touching the disk.
        /// </summary>
        private static bool LocalFileExists(string? path) =>
            !string.IsNullOrEmpty(path) && File.Exists(path);

        /// <summary>
        /// Merges this device's file rows into a remote summary: roles the server listed get the
        /// local path and on-disk flag, roles it did not list are appended as local-only entries,
        /// and media URL fields are repointed to local files that exist.
        /// </summary>
        private static void OverlayLocalFiles(MatchSummaryDto remote, MatchRecord local)
        {
            // A remote response may omit Files, so an empty list is created before merging.
            remote.Files ??= [];
            foreach (var localFile in local.Files)
            {
                // Rows without a local path contribute nothing, not even a local-only entry.
                if (string.IsNullOrEmpty(localFile.LocalPath))
                {
                    continue;
                }

                var exists = LocalFileExists(localFile.LocalPath);
                // Matches by role only; if the remote list holds several entries for one role,
                // only the first is updated.
                var remoteFile = remote.Files.FirstOrDefault(f => f.Role == localFile.Role);
                if (remoteFile is null)
                {
                    // RemoteUrl stays null because the server did not list this role; HasRemote
                    // mirrors the local upload flag.
                    remote.Files.Add(new MatchFileInfo
                    {
                        Role = localFile.Role,
                        LocalPath = localFile.LocalPath,
                        RemoteUrl = null,
                        HasLocal = exists,
                        HasRemote = localFile.IsUploaded,
                        IsUploaded = localFile.IsUploaded,
                        SizeBytes = localFile.SizeBytes,
                        DurationMs = localFile.DurationMs
                    });
                }
                else
                {
                    remoteFile.LocalPath = localFile.LocalPath;
                    remoteFile.HasLocal = exists;
                    // Remote size and duration win; local values only fill gaps left by the
                    // server.
                    remoteFile.DurationMs ??= localFile.DurationMs;
                    remoteFile.SizeBytes ??= localFile.SizeBytes;
                }

                // Only files actually on disk replace the playable URLs, so a deleted local
                // recording leaves the server's URL in place.
                if (!exists)
                {
                    continue;
                }

                // Roles outside these four, such as the manifest, affect only the Files list.
                switch (localFile.Role)
                {
                    case RawVideoRole: remote.VideoUrl = localFile.LocalPath; break;
                    // Parsed capture audio tracks (WGC path).
                    case "audio_mic": remote.AudioMicUrl = localFile.LocalPath; break;
                    case "audio_voice": remote.AudioVoiceUrl = localFile.LocalPath; break;
                    case "input": remote.InputDataUrl = localFile.LocalPath; break;
                }
            }
        }

        /// <summary>
        /// Looks at the first row for the role only and returns its path only when the file exists,
        /// so a stale path yields null.
        /// </summary>
        private static string? ExistingLocalPath(MatchRecord match, string role)
        {
            var path = match.Files.FirstOrDefault(f => f.Role == role)?.LocalPath;
            return LocalFileExists(path) ? path : null;
        }

        /// <summary>
        /// Builds a display summary from a local record alone; server-computed fields such as
        /// insights and engagement averages stay null and no entry gets a remote URL.
        /// </summary>
        private MatchSummaryDto MapLocalMatchToDto(MatchRecord match, IndexedCatalog? catalog)
        {
            // Name precedence is catalog display name, then raw key, then "Unknown"; a missing key
            // is looked up as an empty string rather than skipped.
            var mapDisplayName = catalog?.GetDisplayName(match.MapName ?? "", CatalogEntityKind.Map) ?? match.MapName ?? "Unknown";
            var modeDisplayName = catalog?.GetDisplayName(match.GameMode ?? "", CatalogEntityKind.Mode) ?? match.GameMode ?? "Unknown";
            modeDisplayName = GameMetadataNormalizerExtensions.WithPrefix(catalog?.GetModeVariantPrefix(match.ModeVariant), modeDisplayName);
            var thumbnailUrl = catalog?.GetMapImageUrl(match.MapName ?? "");
            // Image and icon lookups use the raw catalog keys, not the display names computed
            // above.
            var modeIconUrl = catalog?.GetModeIconUrl(match.GameMode ?? "");
            
            // Duration takes statistics first, then metadata, then 0. KdRatio is null unless
            // deaths are positive: 12 kills and 4 deaths give 3.0, 0 deaths give null. Score reads
            // "75-70" only when both team scores exist, else "N/A". IsHardcore needs the exact
            // variant "hardcore", LobbyType defaults to "multiplayer", and IsLocalOnly stays true
            // until metadata has synced.
            return new MatchSummaryDto
            {
                MatchId = match.MatchGuid.ToString(),
                MapName = mapDisplayName,
                Mode = modeDisplayName,
                IsHardcore = string.Equals(match.ModeVariant, "hardcore", StringComparison.Ordinal),
                DurationMs = match.Statistics?.DurationMs ?? match.Metadata.DurationMs ?? 0,
                Result = match.MatchResult ?? "Unknown",
                Date = match.StartTime,
                Score = match.TeamScore.HasValue && match.OpposingTeamScore.HasValue 
                    ? $"{match.TeamScore}-{match.OpposingTeamScore}" 
                    : "N/A",
                InputType = match.Metadata.InputType ?? "Unknown",
                ThumbnailUrl = thumbnailUrl,
                ModeIconUrl = modeIconUrl,
                AnalysisAvailable = match.Statistics != null && match.Statistics.HasAnalysis,
                AvailableInsights = null, // Local matches don't have server-calculated insights
                // Match stats
                Kills = match.Statistics?.Kills,
                Deaths = match.Statistics?.Deaths,
                Assists = match.Statistics?.Assists,
                KdRatio = match.Statistics?.Deaths > 0 && match.Statistics?.Kills is not null
                    ? (double)match.Statistics.Kills.Value / match.Statistics.Deaths.Value 
                    : null,
                AccuracyPct = match.Statistics?.AccuracyPct is not null 
                    ? (double)match.Statistics.AccuracyPct.Value 
                    : null,
                EngagementCount = null,
                AvgReactionMs = null,
                AvgTTKMs = null,
                AvgCenteringScore = null,
                PrimaryWeapon = match.Statistics?.PrimaryWeapon,
                // Recording artifacts: the video track plus the parsed capture audio tracks
                // (WGC sources only - OBS recordings carry muxed audio and no parsed rows).
                VideoUrl = ExistingLocalPath(match, RawVideoRole),
                AudioMicUrl = ExistingLocalPath(match, "audio_mic"),
                AudioVoiceUrl = ExistingLocalPath(match, "audio_voice"),
                InputDataUrl = ExistingLocalPath(match, "input"),
                Files = match.Files
                    .Select(f => new MatchFileInfo
                    {
                        Role = f.Role,
                        LocalPath = f.LocalPath,
                        RemoteUrl = null,
                        HasLocal = LocalFileExists(f.LocalPath),
                        HasRemote = f.IsUploaded,
                        IsUploaded = f.IsUploaded,
                        SizeBytes = f.SizeBytes,
                        DurationMs = f.DurationMs
                    })
                    .ToList(),
                LobbyType = match.LobbyType ?? "multiplayer",
                StartingSR = match.StartingSR,
                EndingSR = match.EndingSR,
            
                IsLocalOnly = !match.SyncState.IsMetadataSynced,
                IsDataUploaded = match.SyncState.AreFilesSynced,
                IsRecordSynced = match.SyncState.IsMetadataSynced
            };
        }

        /// <summary>
        /// Enriches match data with catalog display names for user-facing values.
        /// Updates MapName, Mode, and image URLs with display names from catalog.
        /// </summary>
        private void EnrichMatchWithCatalogData(MatchSummaryDto match, IndexedCatalog catalog)
        {
            // Enrich map name
            if (!string.IsNullOrEmpty(match.MapName))
            {
                // The lookup uses the raw key the server sent.
                var mapDisplayName = catalog.GetDisplayName(match.MapName, CatalogEntityKind.Map);
                // An empty display name leaves the raw key and any server-provided thumbnail
                // untouched.
                if (!string.IsNullOrEmpty(mapDisplayName))
                {
                    // The image URL must be read before MapName is overwritten, because afterwards
                    // the field holds the display name rather than the catalog key.
                    match.ThumbnailUrl = catalog.GetMapImageUrl(match.MapName);
                    match.MapName = mapDisplayName;
                }
            }

            // Enrich game mode
            if (!string.IsNullOrEmpty(match.Mode))
            {
                // Same rule as the map: an empty result keeps the raw mode and its existing icon.
                var modeDisplayName = catalog.GetDisplayName(match.Mode, CatalogEntityKind.Mode);
                if (!string.IsNullOrEmpty(modeDisplayName))
                {
                    // Read the icon by the raw key before Mode is replaced with its display name.
                    match.ModeIconUrl = catalog.GetModeIconUrl(match.Mode);
                    match.Mode = modeDisplayName;
                }
            }
        }

        /// <inheritdoc />
        public async Task<List<EngagementDto>> GetEngagementsAsync(
            string gameId,
            string matchGuid,
            CancellationToken ct = default)
        {
            // Strict fetch: a non-success status throws HttpRequestException through
            // EnsureSuccessStatusCode and a null body throws InvalidOperationException; both are
            // logged and rethrown, so a failure is never reported as an empty list.
            try
            {
                _logger.LogDebug("Fetching engagements for match {MatchGuid} ({GameId})", matchGuid, gameId);
                var guid = RequireMatchGuid(matchGuid);

                // This route is not game-prefixed; gameId appears only in the log message.
                var response = await _httpClient.GetAsync($"api/matches/{guid:D}/engagements", ct);
                response.EnsureSuccessStatusCode();

                var engagements = await response.Content.ReadFromJsonAsync<List<EngagementDto>>(_jsonOptions, ct);
                
                if (engagements == null)
                {
                    throw new InvalidOperationException("Server returned null engagements list");
                }

                _logger.LogInformation("Successfully fetched {Count} engagements for match {MatchGuid}", 
                    engagements.Count, matchGuid);
                    
                return engagements;
            }
            catch (HttpRequestException ex)
            {
                // StatusCode on HttpRequestException is set when EnsureSuccessStatusCode threw and
                // is null for transport failures.
                _logger.LogError(ex, "HTTP error fetching engagements for match {MatchGuid}: {StatusCode}", 
                    matchGuid, ex.StatusCode);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch engagements for match {MatchGuid}", matchGuid);
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<List<WeaponStatsDto>> GetWeaponStatsAsync(
            string gameId,
            string? lobbyFilter = null,
            CancellationToken ct = default)
        {
            // Same strict pattern as engagements, on the game-prefixed route.
            try
            {
                _logger.LogDebug("Fetching weapon stats for {GameId} with lobby filter: {LobbyFilter}", gameId, lobbyFilter);
                
                var url = $"{StatsApiPrefix(gameId)}/weapon-stats";
                // A null or empty filter adds no query; otherwise the value is escaped, so "ranked
                // play" is sent as lobbyFilter=ranked%20play.
                if (!string.IsNullOrEmpty(lobbyFilter))
                {
                    url += $"?lobbyFilter={Uri.EscapeDataString(lobbyFilter)}";
                }

                var response = await _httpClient.GetAsync(url, ct);
                response.EnsureSuccessStatusCode();

                var weaponStats = await response.Content.ReadFromJsonAsync<List<WeaponStatsDto>>(_jsonOptions, ct);
                
                if (weaponStats == null)
                {
                    throw new InvalidOperationException("Server returned null weapon stats list");
                }

                _logger.LogInformation("Successfully fetched {Count} weapon stats entries", weaponStats.Count);
                return weaponStats;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP error fetching weapon stats: {StatusCode}", ex.StatusCode);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch weapon stats");
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<WeaponCoverageDto?> GetWeaponCoverageAsync(
            string gameId,
            string? lobbyFilter = null,
            CancellationToken ct = default)
        {
            // The route is built outside the try, so an invalid game id throws ArgumentException
            // instead of returning null.
            var url = $"{StatsApiPrefix(gameId)}/weapon-coverage";
            if (!string.IsNullOrEmpty(lobbyFilter))
            {
                url += $"?lobbyFilter={Uri.EscapeDataString(lobbyFilter)}";
            }

            // Soft fetch: a non-success status or any failure other than cancellation returns
            // null. HttpClient timeouts surface as TaskCanceledException, a subclass of
            // OperationCanceledException, so they propagate too.
            try
            {
                var response = await _httpClient.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Weapon coverage unavailable: HTTP {StatusCode}", (int)response.StatusCode);
                    return null;
                }

                return await response.Content.ReadFromJsonAsync<WeaponCoverageDto>(_jsonOptions, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to fetch weapon coverage");
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<List<MapStatsDto>> GetMapStatsAsync(
            string gameId,
            string? lobbyFilter = null,
            CancellationToken ct = default)
        {
            // Same strict pattern as weapon stats, including the optional escaped lobby filter.
            try
            {
                _logger.LogDebug("Fetching map stats for {GameId} with lobby filter: {LobbyFilter}", gameId, lobbyFilter);
                
                var url = $"{StatsApiPrefix(gameId)}/map-stats";
                if (!string.IsNullOrEmpty(lobbyFilter))
                {
                    url += $"?lobbyFilter={Uri.EscapeDataString(lobbyFilter)}";
                }

                var response = await _httpClient.GetAsync(url, ct);
                response.EnsureSuccessStatusCode();

                var mapStats = await response.Content.ReadFromJsonAsync<List<MapStatsDto>>(_jsonOptions, ct);
                
                if (mapStats == null)
                {
                    throw new InvalidOperationException("Server returned null map stats list");
                }

                _logger.LogInformation("Successfully fetched {Count} map stats entries", mapStats.Count);
                return mapStats;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP error fetching map stats: {StatusCode}", ex.StatusCode);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch map stats");
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<List<ModeStatsDto>> GetModeStatsAsync(
            string gameId,
            string? lobbyFilter = null,
            CancellationToken ct = default)
        {
            // Same strict pattern as map stats, on the mode-stats route.
            try
            {
                _logger.LogDebug("Fetching mode stats for {GameId} with lobby filter: {LobbyFilter}", gameId, lobbyFilter);
                
                var url = $"{StatsApiPrefix(gameId)}/mode-stats";
                if (!string.IsNullOrEmpty(lobbyFilter))
                {
                    url += $"?lobbyFilter={Uri.EscapeDataString(lobbyFilter)}";
                }

                var response = await _httpClient.GetAsync(url, ct);
                response.EnsureSuccessStatusCode();

                var modeStats = await response.Content.ReadFromJsonAsync<List<ModeStatsDto>>(_jsonOptions, ct);
                
                if (modeStats == null)
                {
                    throw new InvalidOperationException("Server returned null mode stats list");
                }

                _logger.LogInformation("Successfully fetched {Count} mode stats entries", modeStats.Count);
                return modeStats;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP error fetching mode stats: {StatusCode}", ex.StatusCode);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch mode stats");
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<int?> GetPracticePrivateMatchesAsync(
            string gameId,
            string stats,
            CancellationToken ct = default)
        {
            // stats is always escaped and placed in the query; because this runs before the try, a
            // null value throws from Uri.EscapeDataString instead of returning null.
            var url = $"{StatsApiPrefix(gameId)}/practice-private-matches" +
                      $"?stats={Uri.EscapeDataString(stats)}";
            try
            {
                var response = await _httpClient.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Practice private matches unavailable: HTTP {StatusCode}", (int)response.StatusCode);
                    return null;
                }

                var dto = await response.Content.ReadFromJsonAsync<PracticePrivateMatchesDto>(_jsonOptions, ct);
                // A null body and a failed request both return null, so callers cannot tell them
                // apart.
                return dto?.Matches;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to fetch practice private matches");
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<List<TrendDataPointDto>> GetTrendsAsync(
            string gameId,
            int days = 30,
            string? lobbyFilter = null,
            CancellationToken ct = default)
        {
            try
            {
                _logger.LogDebug("Fetching trend data for {GameId}, {Days} days with lobby filter: {LobbyFilter}", gameId, days, lobbyFilter);
                
                // days is always in the query, so the filter is appended with & rather than ?:
                // days 30 and filter "ranked" give trends?days=30&lobbyFilter=ranked.
                var url = $"{StatsApiPrefix(gameId)}/trends?days={days}";
                if (!string.IsNullOrEmpty(lobbyFilter))
                {
                    url += $"&lobbyFilter={Uri.EscapeDataString(lobbyFilter)}";
                }

                var response = await _httpClient.GetAsync(url, ct);
                response.EnsureSuccessStatusCode();

                var trendData = await response.Content.ReadFromJsonAsync<List<TrendDataPointDto>>(_jsonOptions, ct);
                
                if (trendData == null)
                {
                    throw new InvalidOperationException("Server returned null trend data list");
                }

                _logger.LogInformation("Successfully fetched {Count} trend data points", trendData.Count);
                return trendData;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP error fetching trend data: {StatusCode}", ex.StatusCode);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch trend data");
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<TriggerMatchAnalysisResponse> TriggerMatchAnalysisAsync(
            string gameId,
            string matchGuid,
            CancellationToken ct = default)
        {
            // A non-GUID id cannot name a server match, so it is answered as not_synced without
            // touching the repository or the network.
            if (!Guid.TryParse(matchGuid, out var guid))
            {
                _logger.LogWarning("Analysis trigger rejected: '{MatchGuid}' is not a server match GUID", matchGuid);
                return new TriggerMatchAnalysisResponse
                {
                    Success = false,
                    ErrorCode = "not_synced",
                    Message = "This match hasn't finished syncing yet. Try again once syncing completes."
                };
            }

            // Fast, authoritative pre-check against local catalog state (mirrors process-tracker's
            // retry gating). A raw or parser-manifest availability placeholder that is neither
            // uploaded nor on disk guarantees the server-side start-triage would reject this,
            // so stop here instead of paying the network round-trip for a doomed request - the
            // declined match stays in the quota-exempt local pool (the server never reserves on
            // a refused request).
            var match = await _matchRepository.GetByGuidAsync(guid, ct);
            // Codes here are snake_case, unlike the batch outcomes; when both files are gone the
            // recording code wins because the raw role is checked first.
            var missingRole = KnownMissingAnalysisRole(match);
            if (missingRole != null)
            {
                _logger.LogWarning(
                    "Analysis trigger refused for match {MatchGuid}: required {Role} is missing locally and not uploaded",
                    guid,
                    missingRole);
                return new TriggerMatchAnalysisResponse
                {
                    Success = false,
                    ErrorCode = missingRole == RawVideoRole ? "recording_gone" : "manifest_gone",
                    Message = MissingAnalysisRoleMessage(missingRole)
                };
            }

            try
            {
                // No body: the server resolves the match owner/blob references from its own records
                // (the desktop has no upload-progress table, that came with Tauri). POST is
                // authenticated and throttled server-side.
                _logger.LogInformation("Requesting analysis enqueue for match {MatchGuid} ({GameId})", guid, gameId);
                // Null content sends the POST without a body; the using declaration disposes the
                // response on every path.
                using var response = await _httpClient.PostAsync(
                    $"api/analysis/{guid}/enqueue", null, ct);

                if (response.IsSuccessStatusCode)
                {
                    var enqueued = await response.Content.ReadFromJsonAsync<AnalysisEnqueueResponseDto>(_jsonOptions, ct);
                    // An empty body throws and is caught below, which turns it into the generic
                    // connectivity message.
                    if (enqueued == null)
                    {
                        throw new InvalidOperationException("Server returned an empty enqueue response");
                    }

                    _logger.LogInformation(
                        "Analysis enqueued for match {MatchGuid}: status={Status}, queueSendFailed={QueueSendFailed}",
                        guid,
                        enqueued.Status,
                        enqueued.QueueSendFailed);

                    // Ordinal, case-sensitive comparison; any other status is treated as queued.
                    if (string.Equals(
                        enqueued.Status,
                        "AwaitingUpload",
                        StringComparison.Ordinal))
                    {
                        // The analysis is reserved; start whatever the server asked for that
                        // this device hasn't already — durably, surviving a restart.
                        var uploadsScheduled = true;
                        try
                        {
                            await _uploadRecovery.RequestUploadsAsync(guid, enqueued.UploadRoles, ct);
                        }
                        catch (Exception recoveryEx) when (recoveryEx is not OperationCanceledException)
                        {
                            _logger.LogError(recoveryEx,
                                "Could not plan the uploads analysis is waiting for (match {MatchGuid})", guid);
                            uploadsScheduled = false;
                        }

                        // Success reflects whether uploads were scheduled, while AwaitingUpload
                        // stays true either way because the server reservation already exists.
                        return new TriggerMatchAnalysisResponse
                        {
                            Success = uploadsScheduled,
                            AwaitingUpload = true,
                            Message = uploadsScheduled
                                ? "Analysis requested. It starts as soon as this match finishes uploading."
                                : "Analysis is reserved, but uploads could not start. Try analyzing this match again."
                        };
                    }

                    // A failed queue send still counts as success; only the message changes.
                    return new TriggerMatchAnalysisResponse
                    {
                        Success = true,
                        Message = enqueued.QueueSendFailed
                            ? "Analysis queued. Processing is delayed and will start automatically."
                            : "Analysis queued.",
                        QueuePosition = enqueued.QueuePosition,
                        EstimatedTimeMinutes = enqueued.EstimatedCompletionMinutes
                    };
                }

                // detail falls back to a fixed rejection text, and the title is kept separately
                // for classification.
                var (detail, problemTitle) = await ReadProblemDetailsAsync(response, ct);
                _logger.LogWarning(
                    "Analysis enqueue rejected for match {MatchGuid}: {StatusCode} {Detail}",
                    guid,
                    (int)response.StatusCode,
                    detail);

                // The code comes from the status first and the ProblemDetails title second, and
                // may be empty for unrecognised rejections.
                var errorCode = ClassifyEnqueueError((int)response.StatusCode, problemTitle);
                var message = detail;

                // The server cannot tell which file is missing; the desktop, which owns the
                // upload records, can. Refine only the generic detail - an explicit detail from
                // any other 400 reason still wins.
                if (errorCode == "files_not_ready")
                {
                    // A non-null local diagnosis replaces the server's generic text; null keeps
                    // it.
                    var upload = await ExplainFilesNotReadyAsync(guid, ct);
                    message = upload ?? message;
                }

                return new TriggerMatchAnalysisResponse
                {
                    Success = false,
                    Message = message,
                    ErrorCode = errorCode
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates instead of being reported as an unreachable service.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reach the analysis service for match {MatchGuid}", guid);
                // ErrorCode is not set on this path, so callers see only a failed result and a
                // connectivity message.
                return new TriggerMatchAnalysisResponse
                {
                    Success = false,
                    Message = "Couldn't reach the analysis service. Check your connection and try again."
                };
            }
        }

        // Durable upload rows converge when recordings are deleted locally. A missing
        // raw/manifest row means this match cannot enter the reservation path yet.
        private string? KnownMissingAnalysisRole(MatchRecord? match)
        {
            // Returns null without a verdict when the match is unknown locally, no user is signed
            // in, or the record belongs to another account.
            if (match == null || _identityContext.UserGuid is not Guid userGuid ||
                match.UserGuid != userGuid)
            {
                return null;
            }

            // Raw is checked before manifest, so when both are gone the raw role is reported; a
            // role with no file row at all is not treated as missing.
            foreach (var role in new[] { RawVideoRole, "manifest" })
            {
                var file = match.Files.FirstOrDefault(f => f.Role == role);
                // A file counts as missing only when it is neither uploaded nor on disk;
                // File.Exists returns false for a null or empty path, so a row with no path that
                // was never uploaded counts as missing.
                if (file != null && !file.IsUploaded && !File.Exists(file.LocalPath))
                {
                    return role;
                }
            }

            return null;
        }

        /// <summary>
        /// Any role other than raw gets the manifest wording.
        /// </summary>
        private static string MissingAnalysisRoleMessage(string role) => role == RawVideoRole
            ? "This match's recording is no longer on this PC or in the cloud. Restore the recording or choose another match; no analysis was requested."
            : "This match's recording manifest is missing from this PC and has not been uploaded. Restore it from the original recording folder or choose another match; no analysis was requested.";

        /// <inheritdoc />
        public async Task<IReadOnlyDictionary<string, string>> GetLocalRecordingStatesAsync(
            IReadOnlyCollection<string> matchGuids, CancellationToken ct = default)
        {
            // Keys are the caller's strings compared ordinally, so case variants of one GUID are
            // separate keys, each looked up and answered.
            var states = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var id in matchGuids.Distinct(StringComparer.Ordinal))
            {
                if (!Guid.TryParse(id, out var guid))
                {
                    // Ids that do not parse get "unknown" rather than being dropped, so every
                    // distinct input has an answer.
                    states[id] = "unknown";
                    continue;
                }

                var match = await _matchRepository.GetByGuidAsync(guid, ct);
                if (match is null || _identityContext.UserGuid is not Guid userGuid ||
                    match.UserGuid != userGuid)
                {
                    // Not this account's local match (or unknown): the queue carries only
                    // server-owned blob references, so we know nothing about this device.
                    states[id] = "unknown";
                    continue;
                }

                // "present" only when the first raw row's path exists on disk; no raw row and a
                // stale path both give "missing".
                states[id] = ExistingLocalPath(match, RawVideoRole) is null ? "missing" : "present";
            }

            return states;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyDictionary<string, string>> GetLocalRecordingPathsAsync(
            IReadOnlyCollection<string> matchGuids, CancellationToken ct = default)
        {
            // Unlike the states query, ids that do not parse, are not local, belong to another
            // account or lack an existing raw file are omitted rather than marked.
            var paths = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var id in matchGuids.Distinct(StringComparer.Ordinal))
            {
                if (!Guid.TryParse(id, out var guid)) continue;
                var match = await _matchRepository.GetByGuidAsync(guid, ct);
                if (match is null || _identityContext.UserGuid is not Guid userGuid ||
                    match.UserGuid != userGuid)
                {
                    continue;
                }

                if (ExistingLocalPath(match, RawVideoRole) is { } path)
                {
                    paths[id] = path;
                }
            }

            return paths;
        }

        /// <inheritdoc />
        public async Task<LocalMatchList> ListLocalMatchesAsync(
            int? localUserId, string? gameId, int limit, CancellationToken ct = default)
        {
            // No local owner means nothing to list, so the shared empty result returns without
            // repository calls.
            if (localUserId is not int owner)
            {
                return LocalMatchList.Empty;
            }

            var canonicalGame = GameIdCanonicalizer.Canonicalize(gameId);
            // A zero or negative limit falls back to the default page size.
            var take = limit > 0 ? limit : LocalMatchList.DefaultLimit;

            // Listed items come only from matches whose metadata has not synced, filtered to the
            // requested game in memory.
            var unsynced = (await _matchRepository.GetMetadataUnsyncedAsync(owner, ct))
                .Where(m => IsSameGame(m.Game, canonicalGame))
                .ToList();
            // The total counts every stored match of the game for this owner, synced or not,
            // summed across stored game spellings that canonicalize to the same id.
            var total = (await _matchRepository.CountByGameAsync(owner, ct))
                .Where(kv => IsSameGame(kv.Key, canonicalGame))
                .Sum(kv => kv.Value);

            // Newest first, with ties broken by GUID so the same data always yields the same
            // order.
            var items = unsynced
                .OrderByDescending(m => m.StartTime)
                .ThenBy(m => m.MatchGuid)
                .Take(take)
                .Select(MapLocalMatchListItem)
                .ToList();

            // Carries the page, the game-wide total and the full unsynced count, which can exceed
            // the page size.
            return new LocalMatchList(items, total, unsynced.Count);
        }

        private static LocalMatchListItem MapLocalMatchListItem(MatchRecord match)
        {
            // Local times convert to UTC; Unspecified times are assumed to be UTC already and are
            // only relabelled, not shifted.
            var utcStartedAt = match.StartTime.Kind == DateTimeKind.Local
                ? match.StartTime.ToUniversalTime()
                : DateTime.SpecifyKind(match.StartTime, DateTimeKind.Utc);

            // Canonical duration precedence (compute-migration rules): metadata first,
            // then the parser-derived statistics value.
            var duration = match.Metadata.DurationMs ?? match.Statistics?.DurationMs;

            // A lobby that does not normalize becomes an empty string.
            var lobby = CoachingLobby.Normalize(match.LobbyType) ?? string.Empty;

            // An empty ModeId becomes null, the score follows the same "75-70" or "N/A" rule as
            // the summary mapping, and the private-match class is computed from lobby, variant,
            // bots and result without any analysis data.
            return new LocalMatchListItem(
                match.MatchGuid,
                utcStartedAt,
                duration,
                lobby,
                match.MapName ?? string.Empty,
                match.GameMode ?? string.Empty,
                string.IsNullOrEmpty(match.ModeId) ? null : match.ModeId,
                match.MatchResult ?? string.Empty,
                match.TeamScore is not null && match.OpposingTeamScore is not null
                    ? $"{match.TeamScore}-{match.OpposingTeamScore}"
                    : "N/A",
                match.StartingSR,
                match.EndingSR,
                HasLocalVideo: ExistingLocalPath(match, RawVideoRole) is not null,
                PrivateMatchClasses.ClassifyUnanalysed(
                    match.LobbyType, match.ModeVariant, match.LobbyBots, match.MatchResult));
        }

        /// <summary>
        /// The server's generic files_not_ready detail cannot name the file that is still
        /// uploading; the desktop owns this device's per-role upload records plus the rows
        /// other writers (analysis upload, key upload) leave behind, so it can.
        /// Returns null when this fresh diagnosis turns up nothing (the snapshot behind the
        /// server verdict may have been stale).
        /// </summary>
        private async Task<string?> ExplainFilesNotReadyAsync(Guid matchGuid, CancellationToken ct)
        {
            try
            {
                // This can restart a stalled upload as well as diagnose it; the Restarted blocker
                // gets its own message asking the user to analyze again afterwards.
                var diagnosis = await _uploadRecovery.DiagnoseAndRecoverAsync(matchGuid, ct);

                // Blockers not listed map to null, so the server's message is kept.
                return diagnosis.Blocker switch
                {
                    MatchUploadBlocker.Uploading =>
                        "This match is still uploading. Analyze it again once the upload finishes.",
                    MatchUploadBlocker.QuotaBlocked =>
                        "Your cloud storage is full, so this match can't upload for analysis. Free up space or change plans and it will upload automatically.",
                    MatchUploadBlocker.Restarted =>
                        "This match's upload had stopped, so VelveNo restarted it. Analyze it again once the upload finishes.",
                    MatchUploadBlocker.LocalFileMissing =>
                        "This match never finished uploading and its recording is no longer on this PC, so it can't be analyzed.",
                    _ => null
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Diagnosis failures keep the server's text; they never turn a rejection into an
                // exception.
                _logger.LogWarning(ex,
                    "Upload diagnosis failed for match {MatchGuid}; keeping the server's message", matchGuid);
                return null;
            }
        }

        private async Task<(string Detail, string? Title)> ReadProblemDetailsAsync(
            HttpResponseMessage response,
            CancellationToken ct)
        {
            // ProblemDetails is RFC 7807 (status/title/detail).
            try
            {
                var problem = await response.Content.ReadFromJsonAsync<ProblemDetailsDto>(_jsonOptions, ct);
                // Detail is preferred over title; an all-whitespace result falls through to the
                // fixed text. Any exception while reading, such as a non-JSON body, is logged at
                // debug level and also ends in the fixed text with a null title.
                var detail = problem?.Detail ?? problem?.Title;
                if (!string.IsNullOrWhiteSpace(detail))
                {
                    return (detail, problem?.Title);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not parse ProblemDetails from {StatusCode} response", (int)response.StatusCode);
            }

            return ("Analysis request was rejected by the server.", null);
        }

        private static string ClassifyEnqueueError(int statusCode, string? problemTitle)
        {
            // Status wins over title: 429 (Too Many Requests) and 409 (Conflict) map directly
            // whatever the title says; other statuses are classified by exact, case-sensitive
            // title, so a 400 titled "Files Not Ready" gives files_not_ready and an unknown title
            // gives an empty code.
            return statusCode switch
            {
                429 => "quota_exceeded",
                409 => "already_in_progress",
                _ => problemTitle switch
                {
                    "Files Not Ready" => "files_not_ready",
                    "Analysis Permanently Failed" => "permanently_failed",
                    "Match Not Synced" => "not_synced",
                    _ => string.Empty
                }
            };
        }

        /// <summary>
        /// Read with the camelCase options, so JSON members such as queuePosition and uploadRoles
        /// bind to these properties; UploadRoles stays an empty list when the member is absent.
        /// </summary>
        private sealed class AnalysisEnqueueResponseDto
        {
            public string Status { get; set; } = string.Empty;
            public int MatchId { get; set; }
            public int EstimatedCompletionMinutes { get; set; }
            public int QueuePosition { get; set; }
            public bool IsUsingFreeShare { get; set; }
            public List<string> UploadRoles { get; set; } = [];
            public bool QueueSendFailed { get; set; }
        }

        /// <summary>
        /// Title and Detail feed the message text and error classification in
        /// ReadProblemDetailsAsync and ClassifyEnqueueError.
        /// </summary>
        private sealed class ProblemDetailsDto
        {
            public string? Title { get; set; }
            public string? Detail { get; set; }
            public int? Status { get; set; }
        }
    }
}
