// Stand-in for the cloud API's upload endpoints and the media store's presigned URLs (not the real services):
// upload sessions are kept in the folder, the presigned URLs point back at this app (/blobs/...), a PUT stores
// the part and answers its hex MD5 as ETag, completion assembles the parts and checks them and the size, and
// the file record notes the blob. Billing answers unpaid: a free account is over its (zero) library quota, so
// only a file the server waits for (a shared match's raw recording) may go up, as transient storage; any other
// library copy (keepInLibrary) gets 402 and any other non-library upload is not wanted (409).
namespace VelveNo.Api.StandIn;

public sealed record UploadRequest(string Role, long FileSizeBytes, bool KeepInLibrary, bool? Gzip);

public sealed record PresignRequest(string Role, List<int>? PartNumbers);

public sealed record PartInfo(int PartNumber, string ETag, long SizeBytes);

public sealed record CompleteRequest(string Role, long ExpectedSizeBytes, List<PartInfo>? Parts, Guid? UploadSessionId);

public sealed record FileRecordRequest(
    string Role, string BlobName, long SizeBytes, string? ChecksumSha256, bool IsUploaded, Guid? UploadSessionId, bool KeepInLibrary);

public static class UploadEndpoints
{
    private const string TransientStorage = "Transient";
    private static readonly TimeSpan UrlLifetime = TimeSpan.FromHours(1);

    public static void MapUploads(this RouteGroupBuilder api)
    {
        api.MapPost("/matches/{matchGuid:guid}/uploads",
            (Guid matchGuid, UploadRequest body, Caller caller, FolderStore store, StandInOptions options, HttpRequest http) =>
        {
            if (!FolderStore.IsName(body.Role) || body.FileSizeBytes < 0)
            {
                return Results.Problem(statusCode: 400, title: "A role and a non-negative fileSizeBytes are required");
            }

            if (Refusal(store, caller, matchGuid, body.Role, body.KeepInLibrary) is { } refusal)
            {
                return refusal;
            }

            var single = body.FileSizeBytes <= options.PartSizeBytes;
            var session = new UploadSession(
                Guid.NewGuid().ToString("N"), Guid.NewGuid(), caller.Uid, matchGuid, body.Role, single ? "single" : "block",
                body.FileSizeBytes, options.PartSizeBytes, FolderStore.BlobName(matchGuid, body.Role),
                body.Gzip == true ? "application/gzip" : "application/octet-stream", DateTime.UtcNow + UrlLifetime);
            store.SaveSession(session);
            return Results.Ok(new
            {
                uploadSessionId = session.UploadSessionId,
                blobName = session.BlobName,
                mode = session.Mode,
                contentType = session.ContentType,
                putUrl = single ? BlobUrl(http, session.UploadId) : null,
                uploadId = single ? null : session.UploadId,
                partSizeBytes = single ? (long?)null : session.PartSizeBytes,
                expiresAt = session.ExpiresAt
            });
        });

        api.MapPost("/matches/{matchGuid:guid}/uploads/{uploadId}/parts",
            (Guid matchGuid, string uploadId, PresignRequest body, Caller caller, FolderStore store, HttpRequest http) =>
        {
            var session = OwnSession(store, caller, matchGuid, uploadId, body.Role);
            if (session is not { Mode: "block" })
            {
                return NoSession();
            }

            if (body.PartNumbers is not { Count: > 0 } || body.PartNumbers.Any(n => n < 1 || n > session.PartCount))
            {
                return Results.Problem(statusCode: 400, title: $"Part numbers run from 1 to {session.PartCount}");
            }

            return Results.Ok(new
            {
                parts = body.PartNumbers.Select(n => new { partNumber = n, url = $"{BlobUrl(http, uploadId)}/{n}" })
            });
        });

        api.MapGet("/matches/{matchGuid:guid}/uploads/{uploadId}/parts",
            (Guid matchGuid, string uploadId, string? role, Caller caller, FolderStore store) =>
        {
            var session = OwnSession(store, caller, matchGuid, uploadId, role);
            if (session is not { Mode: "block" })
            {
                return NoSession();
            }

            var parts = Enumerable.Range(1, session.PartCount)
                .Select(n => store.PartFile(uploadId, n))
                .Where(File.Exists)
                .Select(path => new PartInfo(int.Parse(Path.GetFileName(path)), FolderStore.Md5Of(path), new FileInfo(path).Length));
            return Results.Ok(new { parts });
        });

        api.MapPost("/matches/{matchGuid:guid}/uploads/{uploadId}/complete",
            (Guid matchGuid, string uploadId, CompleteRequest body, Caller caller, FolderStore store) =>
        {
            var session = OwnSession(store, caller, matchGuid, uploadId, body.Role);
            if (session is not { Mode: "block" })
            {
                return NoSession();
            }

            if (Assemble(store, session, body) is { } integrityError)
            {
                return Results.Problem(statusCode: 409, title: "Upload integrity check failed", detail: integrityError);
            }

            var blob = store.BlobPath(caller.Uid, session.BlobName);
            var answer = new
            {
                uploadSessionId = session.UploadSessionId,
                blobName = session.BlobName,
                sizeBytes = new FileInfo(blob).Length,
                eTag = FolderStore.Md5Of(blob)
            };
            Directory.Delete(store.UploadDir(uploadId), recursive: true);
            return Results.Ok(answer);
        });

        api.MapDelete("/matches/{matchGuid:guid}/uploads/{uploadId}",
            (Guid matchGuid, string uploadId, string? role, Caller caller, FolderStore store) =>
        {
            if (OwnSession(store, caller, matchGuid, uploadId, role) is null)
            {
                return NoSession();
            }

            Directory.Delete(store.UploadDir(uploadId), recursive: true);
            return Results.NoContent();
        });

        api.MapPut("/matches/{matchGuid:guid}/files", (Guid matchGuid, FileRecordRequest body, Caller caller, FolderStore store) =>
        {
            if (!FolderStore.IsName(body.Role))
            {
                return Results.Problem(statusCode: 400, title: "A role is required");
            }

            var path = store.FileRecord(caller.Uid, matchGuid, body.Role);
            if (store.Read<RecordedFile>(path) is { } recorded && recorded.BlobName == body.BlobName)
            {
                return Results.Ok(recorded);
            }

            if (Refusal(store, caller, matchGuid, body.Role, body.KeepInLibrary) is { } refusal)
            {
                return refusal;
            }

            var blob = store.BlobPath(caller.Uid, FolderStore.BlobName(matchGuid, body.Role));
            if (body.BlobName != FolderStore.BlobName(matchGuid, body.Role) || !File.Exists(blob)
                || new FileInfo(blob).Length != body.SizeBytes)
            {
                return Results.Problem(statusCode: 400, title: "The blob is not in the store or its size differs");
            }

            var file = new RecordedFile(body.Role, body.BlobName, body.SizeBytes, body.ChecksumSha256, body.IsUploaded,
                body.UploadSessionId, body.KeepInLibrary, TransientStorage, DateTime.UtcNow);
            store.Write(path, file);
            return Results.Ok(file);
        });
    }

    /// <summary>The presigned URLs: no bearer token, the unguessable upload id is the grant.</summary>
    public static void MapPresignedUploads(this WebApplication app)
    {
        app.MapPut("/blobs/{uploadId}", async (string uploadId, HttpRequest http, FolderStore store, CancellationToken ct) =>
        {
            var session = store.Session(uploadId);
            if (session is not { Mode: "single" })
            {
                return Results.NotFound();
            }

            if (session.ExpiresAt < DateTime.UtcNow)
            {
                return Results.StatusCode(403);
            }

            var staged = Path.Combine(store.UploadDir(uploadId), "single");
            var (size, md5) = await FolderStore.SaveAsync(http.Body, staged, ct);
            if (size != session.FileSizeBytes)
            {
                File.Delete(staged);
                return Results.Problem(statusCode: 400, title: $"Expected {session.FileSizeBytes} bytes, got {size}");
            }

            var blob = store.BlobPath(session.Uid, session.BlobName);
            Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
            File.Move(staged, blob, overwrite: true);
            Directory.Delete(store.UploadDir(uploadId), recursive: true);
            http.HttpContext.Response.Headers.ETag = $"\"{md5}\"";
            return Results.Ok();
        });

        app.MapPut("/blobs/{uploadId}/{partNumber:int}", async (string uploadId, int partNumber, HttpRequest http, FolderStore store, CancellationToken ct) =>
        {
            var session = store.Session(uploadId);
            if (session is not { Mode: "block" } || partNumber < 1 || partNumber > session.PartCount)
            {
                return Results.NotFound();
            }

            if (session.ExpiresAt < DateTime.UtcNow)
            {
                return Results.StatusCode(403);
            }

            var (_, md5) = await FolderStore.SaveAsync(http.Body, store.PartFile(uploadId, partNumber), ct);
            http.HttpContext.Response.Headers.ETag = $"\"{md5}\"";
            return Results.Ok();
        });
    }

    /// <summary>
    /// Why an upload or file record is refused, or null: an unknown match is 404; a file the server waits for
    /// goes up (as transient storage, even when a library copy was asked for); any other library copy is 402
    /// (the free plan's library is full); a non-library file nothing waits for is 409.
    /// </summary>
    private static IResult? Refusal(FolderStore store, Caller caller, Guid matchGuid, string role, bool keepInLibrary)
    {
        if (store.Match(caller.Uid, matchGuid) is null)
        {
            return Results.Problem(statusCode: 404, title: "Match not found");
        }

        if (store.PendingRoles(caller.Uid, matchGuid).Contains(role))
        {
            return null;
        }

        if (keepInLibrary && FolderStore.IsOverQuota(store.StorageUsedBytes(caller.Uid)))
        {
            return Results.Problem(statusCode: 402, title: "Storage quota exceeded",
                detail: $"The {FreePlan.PlanId} plan holds {FreePlan.StorageQuotaBytes} bytes of library storage.");
        }

        return !keepInLibrary
            ? Results.Problem(statusCode: 409, title: "Upload not wanted", detail: "Nothing is waiting for this file.")
            : null;
    }

    /// <summary>
    /// Checks that every part of the layout is staged and matches the ETag (and size) the client reports, joins
    /// them into the blob and checks the total size; returns what failed, or null.
    /// </summary>
    private static string? Assemble(FolderStore store, UploadSession session, CompleteRequest body)
    {
        if (body.Parts?.Select(p => p.PartNumber).Order().SequenceEqual(Enumerable.Range(1, session.PartCount)) != true)
        {
            return $"The parts must be 1 to {session.PartCount}, each once.";
        }

        foreach (var part in body.Parts)
        {
            var path = store.PartFile(session.UploadId, part.PartNumber);
            if (!File.Exists(path))
            {
                return $"Part {part.PartNumber} was never stored.";
            }

            if (!string.Equals(FolderStore.Md5Of(path), part.ETag.Trim('"'), StringComparison.OrdinalIgnoreCase)
                || (part.SizeBytes > 0 && part.SizeBytes != new FileInfo(path).Length))
            {
                return $"Part {part.PartNumber} differs from the stored part.";
            }
        }

        var blob = store.BlobPath(session.Uid, session.BlobName);
        Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
        var staged = $"{blob}.{session.UploadId}.tmp";
        using (var output = File.Create(staged))
        {
            for (var n = 1; n <= session.PartCount; n++)
            {
                using var input = File.OpenRead(store.PartFile(session.UploadId, n));
                input.CopyTo(output);
            }
        }

        var size = new FileInfo(staged).Length;
        if (size != body.ExpectedSizeBytes || size != session.FileSizeBytes)
        {
            File.Delete(staged);
            return $"Assembled {size} bytes; expected {body.ExpectedSizeBytes} (session declared {session.FileSizeBytes}).";
        }

        File.Move(staged, blob, overwrite: true);
        return null;
    }

    /// <summary>The caller's open session for this match (and role, when one is given), or null.</summary>
    private static UploadSession? OwnSession(FolderStore store, Caller caller, Guid matchGuid, string uploadId, string? role) =>
        store.Session(uploadId) is { } session && session.Uid == caller.Uid && session.MatchGuid == matchGuid
            && (string.IsNullOrEmpty(role) || session.Role == role)
            ? session
            : null;

    private static IResult NoSession() => Results.Problem(statusCode: 404, title: "Upload session not found");

    private static string BlobUrl(HttpRequest http, string uploadId) => $"{http.Scheme}://{http.Host}/blobs/{uploadId}";
}
