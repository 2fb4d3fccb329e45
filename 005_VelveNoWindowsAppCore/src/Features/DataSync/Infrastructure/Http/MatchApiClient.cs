/*
 * Wraps the server's match endpoints behind IMatchApiClient, using one injected HttpClient and one
 * set of camelCase JSON options for every request and response. Match records are upserted by
 * POSTing to a route keyed by the match GUID, read singly, or collected page by page for
 * everything changed since a timestamp. Uploads begin with a session request, which may be plain
 * or gzip. Multipart sessions are then addressed by an escaped uploadId for presigning parts,
 * listing parts already sent, completing or aborting, and ConfirmFileUploadAsync reports a
 * finished file. Selected status codes (402, 409) become domain exceptions; other failures surface
 * through EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.Models.DTO;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Http;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Http;

/// <summary>
/// HTTP-based match API client implementation.
/// </summary>
public sealed class MatchApiClient : IMatchApiClient
{
    /// <summary>
    /// All routes below are relative, such as "api/matches/...", so they resolve only if this
    /// client was given a BaseAddress where it was configured.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<MatchApiClient> _logger;
    /// <summary>
    /// Built once in the constructor and reused for every body this class writes or reads, so
    /// property names go out and come back in camelCase, and output has no indentation.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    public MatchApiClient(
        HttpClient httpClient,
        ILogger<MatchApiClient> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    /// <summary>
    /// Upserts match metadata via API (creates if doesn't exist, updates if exists).
    /// </summary>
    public async Task<MatchUpsertResult> CreateMatchAsync(MatchDto match, CancellationToken ct = default)
    {
        // Both catch blocks only log and then rethrow with a bare throw, so callers receive the
        // original exception and its stack.
        try
        {
            _logger.LogDebug("Upserting match {MatchGuid} via API (create)", match.MatchGuid);

            // Use POST with MatchGuid in route (server's upsert endpoint)
            var response = await _httpClient.PostAsJsonAsync($"api/matches/{match.MatchGuid}", match, _jsonOptions, ct);

            // Any non-success status throws HttpRequestException here, which the first catch logs
            // with its status code.
            response.EnsureSuccessStatusCode();

            // Server returns MatchDto with Id populated
            var createdMatch = await response.Content.ReadFromJsonAsync<MatchDto>(_jsonOptions, ct);

            // A missing body, or an Id of 0 or less, counts as failure. For example, a 200
            // response carrying {"id":0} throws InvalidOperationException, which the general catch
            // logs and rethrows.
            if (createdMatch == null || createdMatch.Id <= 0)
            {
                throw new InvalidOperationException("Server returned null or invalid match ID");
            }

            // Logging response.StatusCode separates a create from an update when the server
            // answers the two with different success codes.
            _logger.LogInformation("Successfully upserted match {MatchGuid} with server ID {MatchId} (status: {StatusCode})",
                match.MatchGuid, createdMatch.Id, response.StatusCode);

            // Return the roles the server still wants uploaded for this match.
            return new MatchUpsertResult(createdMatch.Id, createdMatch.PendingUploadRoles ?? new List<string>());
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error upserting match {MatchGuid}: {StatusCode}",
                match.MatchGuid, ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upsert match {MatchGuid} via API", match.MatchGuid);
            throw;
        }
    }

    /// <summary>
    /// Updates existing match metadata via API (upsert operation).
    /// </summary>
    public async Task<MatchUpsertResult> UpdateMatchAsync(Guid matchGuid, MatchDto match, CancellationToken ct = default)
    {
        // Uses the same upsert route as CreateMatchAsync. The route takes the matchGuid argument,
        // and the match body is sent unchanged.
        try
        {
            _logger.LogDebug("Upserting match {MatchGuid} via API (update)", matchGuid);

            // Use POST with MatchGuid in route (upsert operation)
            var response = await _httpClient.PostAsJsonAsync($"api/matches/{matchGuid}", match, _jsonOptions, ct);

            // Unlike CreateMatchAsync, nothing after this validates the returned Id.
            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Successfully upserted match {MatchGuid} (status: {StatusCode})",
                matchGuid, response.StatusCode);

            // Pass on the roles the server still wants uploaded for this match.
            var updatedMatch = await response.Content.ReadFromJsonAsync<MatchDto>(_jsonOptions, ct);
            // A null body yields Id 0 and an empty role list instead of an exception, so callers
            // must handle an Id of 0 themselves.
            return new MatchUpsertResult(updatedMatch?.Id ?? 0, updatedMatch?.PendingUploadRoles ?? new List<string>());
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error upserting match {MatchGuid}: {StatusCode}",
                matchGuid, ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upsert match {MatchGuid} via API", matchGuid);
            throw;
        }
    }

    /// <summary>
    /// Loads a single match, or null when the server does not know it.
    /// </summary>
    public async Task<MatchDto?> GetMatchAsync(Guid matchGuid, CancellationToken ct = default)
    {
        try
        {
            _logger.LogDebug("Fetching match {MatchGuid} from API", matchGuid);

            var response = await _httpClient.GetAsync($"api/matches/{matchGuid}", ct);
            // 404 is checked before EnsureSuccessStatusCode, so an unknown match returns null
            // while every other failure status still throws.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogDebug("Match {MatchGuid} not found on server", matchGuid);
                return null;
            }

            response.EnsureSuccessStatusCode();

            // A body of JSON null deserializes to null and is returned as is, just like the 404
            // case.
            var match = await response.Content.ReadFromJsonAsync<MatchDto>(_jsonOptions, ct);
            _logger.LogDebug("Successfully fetched match {MatchGuid}", matchGuid);

            return match;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching match {MatchGuid}: {StatusCode}",
                matchGuid, ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch match {MatchGuid} from API", matchGuid);
            throw;
        }
    }

    /// <summary>
    /// Gets all matches updated since the specified timestamp.
    /// </summary>
    public async Task<List<MatchDto>> GetMatchesAsync(DateTime updatedSince, CancellationToken ct = default)
    {
        try
        {
            _logger.LogDebug("Fetching matches updated since {UpdatedSince} from API", updatedSince);

            // The sync endpoint is paged: walk every page until the server says there is nothing left.
            const int pageSize = 50;
            // At 50 per page, this caps one call at 100 requests, which is at most 5,000 matches
            // if the server honours pageSize.
            const int maxPages = 100; // Defensive cap against a non-terminating pagination loop.

            // Pages are numbered from 1 in the query string.
            var page = 1;
            var allMatches = new List<MatchDto>();
            MatchSyncResponse? syncResponse;
            do
            {
                // The "O" format writes the timestamp in ISO 8601 round-trip form. That form
                // includes fractional seconds and, depending on DateTime.Kind, a Z or an offset.
                var response = await _httpClient.GetAsync(
                    $"api/matches?since={updatedSince:O}&page={page}&pageSize={pageSize}",
                    ct);

                response.EnsureSuccessStatusCode();

                // A null body adds nothing and leaves HasMore unreadable, so the while condition
                // is false and the loop ends after this page.
                syncResponse = await response.Content.ReadFromJsonAsync<MatchSyncResponse>(_jsonOptions, ct);
                if (syncResponse?.Matches != null)
                {
                    allMatches.AddRange(syncResponse.Matches);
                }

                _logger.LogDebug("Fetched page {Page}: {Count} matches (hasMore: {HasMore})",
                    syncResponse?.Page ?? page, syncResponse?.Matches?.Count ?? 0, syncResponse?.HasMore ?? false);

                // The cap is checked only while the server still reports more pages. Leaving with
                // break skips the increment below, so the loop cannot go on requesting pages past
                // maxPages.
                if (syncResponse?.HasMore == true && page >= maxPages)
                {
                    _logger.LogWarning("Match sync pagination reached {MaxPages} page cap with HasMore still true", maxPages);
                    break;
                }

                // On a normal finish, page ends one past the last page fetched. Two pages leave
                // page at 3, so the summary log reports page - 1 = 2.
                page++;
            }
            while (syncResponse?.HasMore == true);

            _logger.LogDebug("Successfully fetched {Count} matches across {Pages} page(s)",
                allMatches.Count, page - 1);

            return allMatches;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching matches: {StatusCode}", ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch matches from API");
            throw;
        }
    }

    /// <summary>
    /// Requests upload authorization for a match (full-resolution video or ZIP).
    /// </summary>
    public Task<UploadSessionResponse> CreateUploadSessionAsync(
        Guid matchGuid,
        string role,
        long fileSizeBytes,
        bool keepInLibrary,
        CancellationToken ct = default)
        => CreateUploadSessionAsync(matchGuid, role, fileSizeBytes, keepInLibrary, gzip: false, ct);

    /// <summary>
    /// Requests upload authorization for metadata (JSON or ZIP), with the server gzip-compressing
    /// the object before storage. The file size is the raw (uncompressed) size.
    /// </summary>
    public Task<UploadSessionResponse> CreateGzipUploadSessionAsync(
        Guid matchGuid,
        string role,
        long fileSizeBytes,
        bool keepInLibrary,
        CancellationToken ct = default)
        => CreateUploadSessionAsync(matchGuid, role, fileSizeBytes, keepInLibrary, gzip: true, ct);

    /// <summary>
    /// Shared by the two public session methods, which differ only in the gzip flag. This method
    /// has no catch block, so failures other than the two mapped statuses reach the caller without
    /// being logged here.
    /// </summary>
    private async Task<UploadSessionResponse> CreateUploadSessionAsync(
        Guid matchGuid,
        string role,
        long fileSizeBytes,
        bool keepInLibrary,
        bool gzip,
        CancellationToken ct)
    {
        _logger.LogDebug("Creating upload session for match {MatchGuid}, role {Role}, size {Size}, keepInLibrary {KeepInLibrary}, gzip {Gzip}",
            matchGuid, role, fileSizeBytes, keepInLibrary, gzip);

        // The gzip property is included only when it is true. A plain session body therefore
        // carries just role, fileSizeBytes and keepInLibrary, with no gzip field at all.
        object request = gzip
            ? new { Role = role, FileSizeBytes = fileSizeBytes, KeepInLibrary = keepInLibrary, Gzip = gzip }
            : new { Role = role, FileSizeBytes = fileSizeBytes, KeepInLibrary = keepInLibrary };

        var response = await _httpClient.PostAsJsonAsync($"api/matches/{matchGuid}/uploads", request, _jsonOptions, ct);

        // 409 is mapped before the generic status check, so callers can catch
        // UploadNotWantedException and skip the file instead of treating it as an error.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            _logger.LogInformation("Upload of {Role} for match {MatchGuid} not wanted (cloud storage off, nothing waiting)",
                role, matchGuid);
            throw new UploadNotWantedException("Cloud storage is off and nothing is waiting for this file.");
        }

        // 402 becomes StorageQuotaExceededException, which ConfirmFileUploadAsync also throws for
        // the same status.
        if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
        {
            _logger.LogWarning("Storage quota exceeded for match {MatchGuid}", matchGuid);
            throw new StorageQuotaExceededException("Storage quota exceeded. Please upgrade your plan or free up space.");
        }

        response.EnsureSuccessStatusCode();

        // A success response with an empty or null body is a hard failure, because callers need
        // the session's key, mode and expiry.
        var uploadSession = await response.Content.ReadFromJsonAsync<UploadSessionResponse>(_jsonOptions, ct)
            ?? throw new InvalidOperationException("Server returned null upload session response");

        _logger.LogInformation("Upload session for match {MatchGuid}: key {BlobName}, mode {Mode}, expires {ExpiresAt}",
            matchGuid, uploadSession.BlobName, uploadSession.Mode, uploadSession.ExpiresAt);
        return uploadSession;
    }

    /// <summary>
    /// Requests presigned PUT URLs for a set of parts of a multipart upload session.
    /// </summary>
    public async Task<IReadOnlyList<PresignedPartUrl>> PresignUploadPartsAsync(
        Guid matchGuid,
        string uploadId,
        string role,
        IReadOnlyList<int> partNumbers,
        CancellationToken ct = default)
    {
        // Serialized as {"role":..., "partNumbers":[...]}, and the part numbers are passed through
        // unchanged.
        var request = new { Role = role, PartNumbers = partNumbers };
        // The uploadId is escaped so that characters such as '/' or '?' stay inside one path
        // segment and cannot alter the route.
        var response = await _httpClient.PostAsJsonAsync(
            $"api/matches/{matchGuid}/uploads/{Uri.EscapeDataString(uploadId)}/parts",
            request,
            _jsonOptions,
            ct);

        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<UploadPartUrlsResponse>(_jsonOptions, ct)
            ?? throw new InvalidOperationException("Server returned null part URL response");

        // The Parts property defaults to an empty list, so a body lacking "parts" gives an empty
        // result instead of null.
        return result.Parts;
    }

    /// <summary>
    /// Lists the parts already uploaded in an open multipart session (for resuming).
    /// </summary>
    public async Task<IReadOnlyList<UploadedPartInfo>> ListUploadedPartsAsync(
        Guid matchGuid,
        string uploadId,
        string role,
        CancellationToken ct = default)
    {
        // The role is escaped as well because it is sent as a query-string value.
        var response = await _httpClient.GetAsync(
            $"api/matches/{matchGuid}/uploads/{Uri.EscapeDataString(uploadId)}/parts?role={Uri.EscapeDataString(role)}",
            ct);

        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<UploadedPartsResponse>(_jsonOptions, ct)
            ?? throw new InvalidOperationException("Server returned null parts response");

        // The list of parts already uploaded lets a resumed upload skip them and request presigned
        // URLs only for the rest.
        return result.Parts;
    }

    /// <summary>
    /// Completes a multipart upload session; the server promotes the file and verifies its size.
    /// A size mismatch (HTTP 409) is reported as <see cref="UploadIntegrityException"/>.
    /// </summary>
    public async Task<UploadCompleteResult> CompleteUploadAsync(
        Guid matchGuid,
        string uploadId,
        string role,
        long expectedSizeBytes,
        IReadOnlyList<UploadedPartInfo> parts,
        Guid? uploadSessionId,
        CancellationToken ct = default)
    {
        // A null uploadSessionId is still written as "uploadSessionId": null, because these
        // options do not ignore null values.
        var request = new { Role = role, ExpectedSizeBytes = expectedSizeBytes, Parts = parts, UploadSessionId = uploadSessionId };
        using var httpRequest = new HttpRequestMessage(
            HttpMethod.Post,
            $"api/matches/{matchGuid}/uploads/{Uri.EscapeDataString(uploadId)}/complete")
        {
            Content = JsonContent.Create(request, options: _jsonOptions)
        };

        // The timeout grows with the file size so a large upload is not cut off while the server completes it.
        httpRequest.Options.Set(
            LongRunningRequest.AttemptTimeoutKey,
            LongRunningRequest.ConfirmTimeoutFor(expectedSizeBytes));

        // The response is disposed at the end of the method, after its body has been read in the
        // branches below.
        using var response = await _httpClient.SendAsync(httpRequest, ct);

        // 409 here means the server refused the assembled file. Its raw body text goes into the
        // exception message so the server's reason is kept.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new UploadIntegrityException(
                $"Server rejected the completed upload: {body}");
        }

        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<UploadCompleteResult>(_jsonOptions, ct)
            ?? throw new InvalidOperationException("Server returned null complete response");

        return result;
    }

    /// <summary>
    /// Aborts an open multipart upload session (DELETE), discarding any already-uploaded parts.
    /// </summary>
    public async Task AbortUploadAsync(Guid matchGuid, string uploadId, string role, CancellationToken ct = default)
    {
        // Sending DELETE to the session route discards the session, and the role is passed as an
        // escaped query value as in ListUploadedPartsAsync.
        var response = await _httpClient.DeleteAsync(
            $"api/matches/{matchGuid}/uploads/{Uri.EscapeDataString(uploadId)}?role={Uri.EscapeDataString(role)}",
            ct);

        // 404 is tolerated, so aborting a session the server has already dropped counts as
        // success, while every other failure status throws.
        if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Confirms file upload completion with the server.
    /// </summary>
    public async Task<string?> ConfirmFileUploadAsync(Guid matchGuid, MatchFileDto file, CancellationToken ct = default)
    {
        // Unlike the multipart methods, this one wraps its work in logging catches that rethrow,
        // including for the domain exceptions thrown inside.
        try
        {
            _logger.LogDebug("Confirming file upload for match {MatchGuid}, role {Role}",
                matchGuid, file.Role);

            // PUT to the match's files route, with the whole MatchFileDto serialized as the body.
            using var request = new HttpRequestMessage(HttpMethod.Put, $"api/matches/{matchGuid}/files")
            {
                Content = JsonContent.Create(file, options: _jsonOptions)
            };
            // Large (full-resolution) files can be slow for the server to acknowledge, so scale the
            // read timeout with the file size instead of using a fixed value.
            request.Options.Set(
                LongRunningRequest.AttemptTimeoutKey,
                LongRunningRequest.ConfirmTimeoutFor(file.SizeBytes));

            using var response = await _httpClient.SendAsync(request, ct);

            // 402 is mapped before anything else, so a quota failure is reported the same way
            // whether or not the file is kept in the library.
            if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                _logger.LogWarning("Storage quota exceeded promoting {Role} for match {MatchGuid}",
                    file.Role, matchGuid);
                throw new StorageQuotaExceededException("Storage quota exceeded. Please upgrade your plan or free up space.");
            }

            // A conflict for a file not kept in the library means the server no longer wants it.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict && file.KeepInLibrary == false)
            {
                // Applies only when KeepInLibrary compares equal to false. A 409 for any other
                // file falls through to EnsureSuccessStatusCode and surfaces as
                // HttpRequestException.
                throw new UploadNotWantedException(
                    "Cloud storage is off and nothing is waiting for this file any more.");
            }

            response.EnsureSuccessStatusCode();

            _logger.LogInformation("Successfully confirmed file upload for match {MatchGuid}, role {Role}",
                matchGuid, file.Role);

            // The server reports the storage class it chose for the saved file.
            var responseJson = await response.Content.ReadAsStringAsync(ct);
            // An empty or whitespace-only success body means no storage class was reported, so the
            // caller gets null.
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            // Read as a string first so the empty case above can be tested before deserializing. A
            // body without storageClass also yields null.
            var saved = JsonSerializer.Deserialize<MatchFileDto>(responseJson, _jsonOptions);
            return saved?.StorageClass;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error confirming file upload for match {MatchGuid}: {StatusCode}",
                matchGuid, ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to confirm file upload for match {MatchGuid}", matchGuid);
            throw;
        }
    }

    /// <summary>
    /// Private response shapes that exist only to deserialize the server's wrapper objects, whose
    /// lists this class then unwraps.
    /// </summary>
    private sealed class UploadPartUrlsResponse
    {
        public List<PresignedPartUrl> Parts { get; set; } = new();
    }

    private sealed class UploadedPartsResponse
    {
        public List<UploadedPartInfo> Parts { get; set; } = new();
    }

    private sealed class MatchSyncResponse
    {
        /// <summary>
        /// Page, HasMore and Matches are read by GetMatchesAsync. PageSize and TotalCount are
        /// deserialized but not used in this class.
        /// </summary>
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        /// <summary>
        /// This flag alone decides whether GetMatchesAsync requests another page, so a missing
        /// value reads as false and ends the loop.
        /// </summary>
        public bool HasMore { get; set; }
        public List<MatchDto> Matches { get; set; } = new();
    }
}
