using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DataSync.Application;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Http;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Storage;

/// <summary>
/// The media-server blob storage: resumable multipart upload. Each part goes STRAIGHT to the store
/// over presigned URLs (the upload bytes never proxy through the API - the API is a control plane),
/// and the session id is persisted (<see cref="IUploadSessionStore"/>) so a restart resumes where it
/// left off after re-validating the parts the store already holds.
/// </summary>
public sealed partial class S3MultipartUploadAdapter : IBlobStorage
{
    /// <summary>Presigned part URLs are requested in batches this size.</summary>
    private const int PresignBatchSize = 50;

    private readonly IMatchApiClient _api;
    private readonly IUploadGateway _gateway;
    private readonly IUploadSessionStore _sessions;
    private readonly ILogger<S3MultipartUploadAdapter> _logger;
    private readonly int _maxPartRetries;

    // The upload's bandwidth allowance: the parallel cap in effect for whichever profile is current
    // now. Null when no pacing is wired.
    private readonly IUploadPacer? _pacer;
    private readonly UploadedPartMemory? _partMemory;
    private UploadAllowance Allowance => _pacer?.Current ?? UploadAllowance.Unpaced;

    public S3MultipartUploadAdapter(
        IMatchApiClient api,
        IUploadGateway gateway,
        IUploadSessionStore sessions,
        IOptions<DataSyncOptions> options,
        ILogger<S3MultipartUploadAdapter> logger,
        IUploadPacer? pacer = null,
        UploadedPartMemory? partMemory = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // At least one attempt is made even when the configured retry count is zero or negative.
        _maxPartRetries = Math.Max(1, (options?.Value ?? throw new ArgumentNullException(nameof(options))).MaxBlockRetries);
        _pacer = pacer;
        _partMemory = partMemory;
    }

    public async Task<UploadOutcome> UploadAsync(
        string filePath,
        Guid matchGuid,
        string role,
        bool keepInLibrary,
        IProgress<UploadProgress>? progress,
        CancellationToken ct,
        string? knownSha256 = null)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("File not found: " + filePath);
        }

        // A recording match means the upload is held: don't start the next part - the caller
        // holds the upload until the match ends.
        if (Allowance.IsHeld)
        {
            throw new UploadHeldException(0, 0);
        }

        var totalBytes = new FileInfo(filePath).Length;
        // The tag is taken before any session lookup, so resume compares against the file as it is
        // now.
        var fileTag = ComputeFileTag(filePath, totalBytes);
        _logger.LogInformation(
            "Starting media upload of {FilePath} ({Size} bytes) for {MatchGuid}/{Role}",
            filePath, totalBytes, matchGuid, role);

        // Resume: an unfinished server session is reused; a session whose file version no longer
        // matches is abandoned.
        var existing = _sessions.TryGet(matchGuid, role);
        if (existing is not null)
        {
            // A changed size or write time means the staged parts belong to another file version.
            // The session is aborted before the record is dropped.
            if (existing.FileTag != fileTag)
            {
                _logger.LogInformation(
                    "Upload session for {MatchGuid}/{Role} belongs to a different file version - abandoning it",
                    matchGuid, role);
                await TryAbortAsync(matchGuid, role, existing.UploadId, ct);
                _sessions.Remove(matchGuid, role);
                existing = null;
            }
            else if (await TryResumeAsync(existing, filePath, totalBytes, progress, knownSha256, ct) is { } resumed)
            {
                return resumed;
            }
            else
            {
                // The resume fell through (expired session or the staged parts no longer match the
                // file layout) - the saved record is dead.
                _sessions.Remove(matchGuid, role);
            }
        }

        // The server picks single-part vs multipart by size.
        var session = filePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? await _api.CreateGzipUploadSessionAsync(matchGuid, role, totalBytes, keepInLibrary, ct)
            : await _api.CreateUploadSessionAsync(matchGuid, role, totalBytes, keepInLibrary, ct);

        if (session.Mode == "single")
        {
            return await UploadSingleAsync(session, filePath, totalBytes, progress, knownSha256, ct);
        }

        var record = new UploadSessionRecord(
            matchGuid,
            role,
            session.BlobName,
            session.UploadId,
            fileTag,
            session.PartSizeBytes ?? throw new InvalidOperationException("multipart session without PartSizeBytes"),
            DateTime.UtcNow,
            session.UploadSessionId);
        // The record is saved before any part is sent, so an interruption mid-upload can resume.
        _sessions.Save(record);
        return await UploadMultipartAsync(record, filePath, totalBytes, reusable: new HashSet<int>(), etags: new Dictionary<int, string>(), progress, knownSha256, ct);
    }

    /// <summary>
    /// Tries to resume an existing server session. Returns null when the server no longer has it
    /// or its staged parts don't match the file - the caller then starts fresh and replaces the record.
    /// </summary>
    private async Task<UploadOutcome?> TryResumeAsync(
        UploadSessionRecord record,
        string filePath,
        long totalBytes,
        IProgress<UploadProgress>? progress,
        string? knownSha256,
        CancellationToken ct)
    {
        IReadOnlyList<UploadedPartInfo> listed;
        try
        {
            listed = await _api.ListUploadedPartsAsync(record.MatchGuid, record.UploadId, record.Role, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not RequestIdentityChangedException)
        {
            _logger.LogWarning(ex, "Could not list uploaded parts for {MatchGuid}/{Role} - starting a fresh upload", record.MatchGuid, record.Role);
            // When listing fails, remembered parts for this upload are dropped, since a fresh
            // session replaces it.
            _partMemory?.Forget(record.UploadId);
            return null;
        }

        // A resumed part must match what this file would generate (number, size, ETag): parts staged
        // against a different layout would assemble into a blob with the wrong content - abandon the
        // session and restage from zero instead.
        var (reusable, etags) = await ValidateListedPartsAsync(listed, filePath, totalBytes, record, ct);
        // Parts were listed but none validated, so the staged content conflicts with this file.
        if (listed.Count > 0 && reusable.Count == 0)
        {
            _logger.LogWarning(
                "{Count} server-side parts do not match the local file layout - abandoning session and restaging from zero",
                listed.Count);
            await TryAbortAsync(record.MatchGuid, record.Role, record.UploadId, ct);
            return null;
        }

        if (reusable.Count > 0)
        {
            _logger.LogInformation("Resuming upload: {Count} previously uploaded parts will be skipped", reusable.Count);
        }

        return await UploadMultipartAsync(record, filePath, totalBytes, reusable, etags, progress, knownSha256, ct);
    }

    /// <summary>
    /// Confirms each listed part exists locally at its layout with matching content, by re-reading it
    /// and computing S3's per-part ETag (hex MD5), unless this instance remembers sending that part.
    /// Returns the reusable part numbers and their ETags; anything invalid yields an empty result.
    /// </summary>
    private async Task<(HashSet<int> Reusable, Dictionary<int, string> Etags)> ValidateListedPartsAsync(
        IReadOnlyList<UploadedPartInfo> listed,
        string filePath,
        long totalBytes,
        UploadSessionRecord record,
        CancellationToken ct)
    {
        var reusable = new HashSet<int>();
        var etags = new Dictionary<int, string>();
        if (listed.Count == 0)
        {
            return (reusable, etags);
        }

        var partSize = record.PartSizeBytes;
        // Ceiling division gives the layout the file would have. Example: 250 MB with 100 MB parts
        // gives 3 parts, the last holding 50 MB.
        var totalParts = (int)((totalBytes + partSize - 1) / partSize);
        await using var file = File.OpenRead(filePath);
        byte[]? buffer = null;
        foreach (var part in listed)
        {
            var index = part.PartNumber - 1;
            // A part number outside this file's layout means the session was staged for a
            // different layout. Rejecting the whole list sends the caller to abort and restage.
            if (index < 0 || index >= totalParts)
            {
                return (new HashSet<int>(), new Dictionary<int, string>());
            }

            // Only the final part may be short. Every other part must equal the session's part
            // size exactly.
            var expectedSize = index == totalParts - 1 ? totalBytes - index * partSize : partSize;
            if (part.SizeBytes != expectedSize)
            {
                return (new HashSet<int>(), new Dictionary<int, string>());
            }

            // A part this instance uploaded itself was hashed as it was sent - re-use that ETag
            // instead of re-reading the part.
            var etag = part.ETag.Trim('"');
            if (_partMemory?.Sent(record.UploadId, record.FileTag, part.PartNumber, expectedSize, etag) == true)
            {
                reusable.Add(part.PartNumber);
                etags[part.PartNumber] = etag;
                continue;
            }

            // Read straight into the reused part buffer: a per-part `new byte[expectedSize]`
            // would churn the large-object heap at every resume validation.
            buffer ??= new byte[partSize];
            file.Position = index * partSize;
            // With throwOnEndOfStream false, a file that shrank yields a short read. The short
            // read then hashes differently from the stored ETag instead of throwing.
            var read = await file.ReadAtLeastAsync(buffer.AsMemory(0, (int)expectedSize), (int)expectedSize, throwOnEndOfStream: false, ct);
            var hash = Convert.ToHexString(MD5.HashData(buffer.AsSpan(0, read))).ToLowerInvariant();
            // Any single mismatch voids every part. A partial set is never returned, so the
            // caller's "listed but none reusable" check sees the failure.
            if (!string.Equals(etag, hash, StringComparison.OrdinalIgnoreCase))
            {
                return (new HashSet<int>(), new Dictionary<int, string>());
            }

            reusable.Add(part.PartNumber);
            etags[part.PartNumber] = etag;
        }

        return (reusable, etags);
    }

    /// <summary>
    /// The part loop: skipped (resumed) parts reuse their known ETag; the rest are read off disk and
    /// pushed to S3 over their presigned URL (retried with backoff). Parts are pipelined up to the
    /// current allowance's parallel cap at a time. The known SHA-256, when supplied, is reported
    /// instead of hashing the file here.
    /// </summary>
    private async Task<UploadOutcome?> UploadMultipartAsync(
        UploadSessionRecord record,
        string filePath,
        long totalBytes,
        IReadOnlySet<int> reusable,
        IReadOnlyDictionary<int, string> etags,
        IProgress<UploadProgress>? progress,
        string? knownSha256,
        CancellationToken ct)
    {
        var partSize = record.PartSizeBytes;
        // Same ceiling division as in validation, so part numbers and sizes agree with what resume
        // checked. Parts are numbered from 1.
        var totalParts = (int)((totalBytes + partSize - 1) / partSize);
        // Indexed by part number, so slot 0 is never filled. The completion list skips it.
        var parts = new UploadedPartInfo[totalParts + 1];
        var urls = new Dictionary<int, string>();
        var inFlight = new List<Task<SentPart>>();
        // A fresh byte[] per part body would churn the large-object heap; the in-flight bodies
        // circulate through a small pool instead (the reused parts aren't here).
        var freeBuffers = new Stack<byte[]>();
        var buffersAllocated = 0;
        var maxInFlight = 0;
        long bytesSent = 0;
        var partsDone = 0;

        // Account only runs on this method's own flow, never inside the concurrent send tasks.
        // That keeps the counters, the buffer stack and the parts array free of locking.
        void Account(SentPart sent)
        {
            parts[sent.PartNumber] = new UploadedPartInfo { PartNumber = sent.PartNumber, SizeBytes = sent.Length, ETag = sent.ETag };
            // Only a sent part returns its buffer to the pool. Reused parts carry a null buffer.
            if (sent.Buffer is not null)
            {
                freeBuffers.Push(sent.Buffer);
            }

            bytesSent += sent.Length;
            partsDone++;
            // Reused parts are counted as sent too, so progress on a resume starts at the bytes
            // already on the server.
            progress?.Report(new UploadProgress(bytesSent, totalBytes));
            _logger.LogDebug("Part {Part}/{Total} done ({Sent}/{TotalBytes} bytes)", sent.PartNumber, totalParts, bytesSent, totalBytes);
        }

        async Task DrainAllAsync()
        {
            while (inFlight.Count > 0)
            {
                var finished = await Task.WhenAny(inFlight);
                inFlight.Remove(finished);
                Account(await finished);
            }
        }

        // Incremental whole-file hash (when the caller didn't supply the SHA-256): hashing as the
        // parts stream through spares re-reading the file after the upload. A resumed upload picks
        // a parked digest back up where the earlier attempt left off.
        IncrementalHash? sha256 = null;
        // The number of leading parts already folded into the hash. SHA-256 must see the file in
        // order, so a part is hashed only when its number is past this mark.
        var hashedThrough = 0;
        if (knownSha256 is null)
        {
            // A parked digest only applies to the same upload id and file tag. Otherwise a fresh
            // hash starts from part 1.
            if (_partMemory?.TakeHash(record.UploadId, record.FileTag) is { } parked)
            {
                sha256 = parked.Hash;
                hashedThrough = parked.HashedThrough;
            }
            else
            {
                sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            }
        }

        // When the upload is held (a match starts recording) the hash state is parked where the
        // next attempt can pick it up.
        var sha256Handed = false;
        try
        {
            await using var file = File.OpenRead(filePath);
            for (var partNumber = 1; partNumber <= totalParts; partNumber++)
            {
                // Computed in long before narrowing, so a large part number times the part size
                // cannot overflow int. The result never exceeds the part size.
                var len = (int)Math.Min(partSize, totalBytes - (long)(partNumber - 1) * partSize);
                // Parts at or below the mark were already hashed by an earlier attempt. Appending
                // them again would corrupt the digest.
                var mustHash = sha256 is not null && partNumber > hashedThrough;

                // Already on the server (resume) - no upload. The hash still needs the part's
                // bytes: re-read just that part into a pooled buffer when the hash isn't already
                // covering it.
                if (reusable.Contains(partNumber))
                {
                    if (mustHash)
                    {
                        var hashBuffer = RentBuffer();
                        file.Position = (long)(partNumber - 1) * partSize;
                        // Here a short read throws, unlike in validation. The hash must cover
                        // exactly the part's bytes.
                        var hashRead = await file.ReadAtLeastAsync(hashBuffer.AsMemory(0, len), len, throwOnEndOfStream: true, ct);
                        sha256!.AppendData(hashBuffer, 0, hashRead);
                        hashedThrough = partNumber;
                        freeBuffers.Push(hashBuffer);
                    }

                    // The ETag comes from validation. Completion needs every part's ETag,
                    // including the parts that were not resent.
                    Account(new SentPart(partNumber, len, etags[partNumber], Buffer: null));
                    continue;
                }

                // Make room before taking the next part's bytes; the allowance is re-read after
                // every part that lands.
                var allowance = Allowance;
                // Max(1, ...) keeps a zero or negative cap from blocking every part. Waiting only
                // while tasks are in flight means an empty pipeline never stalls.
                while (inFlight.Count > 0 && inFlight.Count >= Math.Max(1, allowance.MaxParallelParts))
                {
                    var finished = await Task.WhenAny(inFlight);
                    inFlight.Remove(finished);
                    Account(await finished);
                    // The allowance can change while parts land, for example when a recording
                    // starts. It is re-read after each completion so a hold is seen before the
                    // next part is read.
                    allowance = Allowance;
                }

                // The hold is checked before this part's bytes are read or hashed. The mark
                // therefore still matches the digest that gets parked.
                if (allowance.IsHeld)
                {
                    // Let the in-flight parts land, then hand off cleanly: the record stays staged
                    // and the next attempt resumes from the parts that completed.
                    await DrainAllAsync();
                    if (sha256 is not null && _partMemory is not null)
                    {
                        _partMemory.ParkHash(record.UploadId, record.FileTag, sha256, hashedThrough);
                        // Ownership of the digest passes to the part memory. This flag stops the
                        // finally block from disposing it.
                        sha256Handed = true;
                    }

                    _logger.LogInformation(
                        "Upload of {MatchGuid}/{Role} held for a recording match after {Done}/{Total} parts; it resumes when the match ends",
                        record.MatchGuid, record.Role, partsDone, totalParts);
                    throw new UploadHeldException(partsDone, totalParts);
                }

                var buffer = RentBuffer();
                file.Position = (long)(partNumber - 1) * partSize;
                var read = await file.ReadAtLeastAsync(buffer.AsMemory(0, len), len, throwOnEndOfStream: true, ct);
                if (mustHash)
                {
                    sha256!.AppendData(buffer, 0, read);
                    hashedThrough = partNumber;
                }

                // Every url this task needs is in its own batch, so the lookup after the batch call
                // always succeeds.
                if (!urls.TryGetValue(partNumber, out var url))
                {
                    // The batch starts at this part and skips parts already on the server. Later
                    // parts in the same batch find their URL cached and make no further presign
                    // call.
                    var batch = Enumerable.Range(partNumber, Math.Min(PresignBatchSize, totalParts - partNumber + 1))
                        .Where(p => !reusable.Contains(p))
                        .ToList();
                    var presigned = await _api.PresignUploadPartsAsync(record.MatchGuid, record.UploadId, record.Role, batch, ct);
                    foreach (var p in presigned)
                    {
                        urls[p.PartNumber] = p.Url;
                    }

                    url = urls[partNumber];
                }

                // Each URL is used once, so it is dropped once taken.
                urls.Remove(partNumber);

                // The rented buffer now belongs to the send task until Account returns it to the
                // pool. Nothing touches it while the part is in flight.
                inFlight.Add(SendPartAsync(record, new Uri(url), buffer, read, partNumber, ct));
                maxInFlight = Math.Max(maxInFlight, inFlight.Count);
            }

            // Every part must land before completion. The parts array is only full once the drain
            // ends.
            await DrainAllAsync();

            // The hash is read only after every part was appended in order. A parked-and-resumed
            // digest gives the same result as a single pass.
            var hash = knownSha256 ?? Convert.ToHexString(sha256!.GetHashAndReset()).ToLowerInvariant();
            var uploaded = parts.Skip(1).ToList();
            var completion = await _api.CompleteUploadAsync(
                record.MatchGuid,
                record.UploadId,
                record.Role,
                totalBytes,
                uploaded,
                record.UploadSessionId,
                ct);
            // The session record and the remembered parts are dropped only after the server
            // confirms completion. A failure before that point leaves the session ready to resume.
            _sessions.Remove(record.MatchGuid, record.Role);
            _partMemory?.Forget(record.UploadId);

            _logger.LogInformation(
                "Uploaded {BlobName} ({Size} bytes, {Parts} parts, up to {InFlight} in flight, {Buffers} part buffer(s)); SHA-256 {Sha}{Known}",
                completion.BlobName, completion.SizeBytes, totalParts, maxInFlight, buffersAllocated, hash, knownSha256 is null ? string.Empty : " (from the saga)");
            // The server's session id wins when it returns one. Otherwise the id saved at creation
            // is used.
            return new UploadOutcome(completion.BlobName, hash, completion.SizeBytes, completion.UploadSessionId ?? record.UploadSessionId);

            byte[] RentBuffer()
            {
                if (freeBuffers.Count > 0)
                {
                    return freeBuffers.Pop();
                }

                buffersAllocated++;
                // A pool buffer is always a full part in size, so the short last part fits too.
                // The number of buffers allocated tracks the peak number of parts in flight.
                return new byte[partSize];
            }
        }
        catch (UploadIntegrityException ex)
        {
            // A stored part (or the assembled blob) doesn't match what this client staged - a real
            // mismatch no retry fixes: drop the staged session and fail as the explicit integrity
            // error the caller expects.
            _sessions.Remove(record.MatchGuid, record.Role);
            _partMemory?.Forget(record.UploadId);
            throw new BlobIntegrityException(ex.Message);
        }
        catch (UploadRejectedException ex)
        {
            // The store refused a part: abandon the session rather than leaking a half-committed
            // multipart upload.
            _logger.LogWarning(ex, "Store rejected a part for {MatchGuid}/{Role}; abandoning session", record.MatchGuid, record.Role);
            // A failed abort is ignored inside TryAbortAsync. The local record is removed either
            // way.
            await TryAbortAsync(record.MatchGuid, record.Role, record.UploadId, ct);
            _sessions.Remove(record.MatchGuid, record.Role);
            throw;
        }
        finally
        {
            // Re-observe any tasks a failure (or cancellation) left running, so their exceptions are
            // never unobserved.
            if (inFlight.Count > 0)
            {
                try
                {
                    // Completed tasks are not accounted, so their buffers are not returned to the
                    // pool. The pool ends with this call anyway.
                    await Task.WhenAll(inFlight);
                }
                catch
                {
                    // The caller sees the original failure.
                }
            }

            // A digest that was not parked is disposed here on every path, success included.
            if (!sha256Handed)
            {
                sha256?.Dispose();
            }
        }
    }

    /// <summary>
    /// Pushes one part buffer to its presigned URL (with retries) and returns the record for the
    /// caller's single-threaded bookkeeping. Runs concurrently with other parts.
    /// </summary>
    private async Task<SentPart> SendPartAsync(UploadSessionRecord record, Uri url, byte[] buffer, int length, int partNumber, CancellationToken ct)
    {
        var etag = await PutPartWithRetryAsync(url, buffer, length, partNumber, ct);
        // Remembering the ETag lets a later resume skip re-reading this part from disk for
        // validation.
        _partMemory?.Remember(record.UploadId, record.FileTag, partNumber, length, etag);
        return new SentPart(partNumber, length, etag, buffer);
    }

    private async Task<string> PutPartWithRetryAsync(Uri url, byte[] buffer, int length, int partNumber, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A fresh read-only stream over the same buffer on each attempt. Each retry starts
                // at offset 0.
                return await _gateway.PutAsync(url, contentType: null, new MemoryStream(buffer, 0, length, writable: false), length, ct);
            }
            // Transient store hiccups: back off and retry the part.
            catch (HttpRequestException ex) when (attempt < _maxPartRetries)
            {
                _logger.LogWarning(ex, "Part {Part} attempt {Attempt}/{Max} failed; retrying", partNumber, attempt, _maxPartRetries);
                // The backoff doubles per attempt: 2 s, 4 s, 8 s and so on.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct);
            }
        }
    }

    /// <summary>A part pushed to its presigned URL: its number, length, resulting ETag, and body
    /// buffer (null for a part reused from the server).</summary>
    private sealed record SentPart(int PartNumber, long Length, string ETag, byte[]? Buffer);

    private async Task TryAbortAsync(Guid matchGuid, string role, string uploadId, CancellationToken ct)
    {
        // Part memory is cleared even if the abort call fails. Remembered ETags must never outlive
        // their session.
        _partMemory?.Forget(uploadId);
        try
        {
            await _api.AbortUploadAsync(matchGuid, uploadId, role, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Abort of upload {UploadId} failed (ignored)", uploadId);
        }
    }

    /// <summary>Fingerprint of the file version (size + LastWriteTime) - resume only trusts staged
    /// parts against the same one.</summary>
    private static string ComputeFileTag(string filePath, long totalBytes)
    {
        var info = new FileInfo(filePath);
        // Size plus the last write time in ticks. An edited or rewritten file gets a new tag, so
        // its staged parts are never trusted.
        var raw = System.Text.Encoding.ASCII.GetBytes($"{totalBytes}:{info.LastWriteTimeUtc.Ticks}");
        // Twelve hex characters of the SHA-256 are enough to tell file versions apart. The result
        // is only compared for equality.
        return Convert.ToHexString(SHA256.HashData(raw))[..12].ToLowerInvariant();
    }
}
