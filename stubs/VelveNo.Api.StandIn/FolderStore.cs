// Stand-in for the cloud API's database and blob store: everything the agent sends is kept as files in one
// folder (StandIn:DataDirectory), one subfolder per signed-in user, and every answer is read back from there.
//
//   users/<uid>/profile.json                       the registered profile (PUT api/users/me)
//   users/<uid>/matches/<guid>/match.json          the upserted match (POST api/matches/<guid>)
//   users/<uid>/matches/<guid>/files/<role>.json   the recorded files (PUT api/matches/<guid>/files)
//   users/<uid>/matches/<guid>/share.json          the share token (POST api/matches/<guid>/share)
//   users/<uid>/matches/<guid>/deleted             the tombstone of a deleted match (DELETE api/matches/<guid>)
//   users/<uid>/blobs/<guid>/<role>                the uploaded bytes
//   users/<uid>/rank-observations.jsonl            the rank observations, one a line
//   uploads/<uploadId>/session.json, parts/<n>     open upload sessions and their parts
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelveNo.Api.StandIn;

/// <summary>The unpaid free plan every account of the stand-in is on: no library storage, no analyses.</summary>
public static class FreePlan
{
    public const string PlanId = "free";
    public const long StorageQuotaBytes = 0;
    public const int MonthlyAnalyses = 0;
    public const int LifetimeAnalyses = 0;
}

/// <summary>Where the stand-in keeps its data and how big the parts of a multipart upload are.</summary>
public sealed class StandInOptions
{
    public int Port { get; set; } = 5080;
    public string? DataDirectory { get; set; }
    public long PartSizeBytes { get; set; } = 8 * 1024 * 1024;
}

public sealed record Profile(Guid UserGuid, string Email, string UserName, string? DisplayName, string FirebaseUid, bool AgeConfirmed);

public sealed record UploadSession(
    string UploadId, Guid UploadSessionId, string Uid, Guid MatchGuid, string Role, string Mode,
    long FileSizeBytes, long PartSizeBytes, string BlobName, string ContentType, DateTime ExpiresAt)
{
    public int PartCount => (int)Math.Max(1, (FileSizeBytes + PartSizeBytes - 1) / PartSizeBytes);
}

public sealed record RecordedFile(
    string Role, string BlobName, long SizeBytes, string? ChecksumSha256, bool IsUploaded,
    Guid? UploadSessionId, bool KeepInLibrary, string StorageClass, DateTime RecordedAtUtc);

public sealed record Share(string ShareToken, DateTime CreatedAtUtc, int ViewCount);

public sealed record ProfileRequest(string? UserName, string? DisplayName, bool AgeConfirmed);

public sealed record RankObservation(string Game, int Sr, double Confidence, DateTime ObservedAtUtc);

public sealed record AnalysisBatchRequest(List<AnalysisBatchItem>? Items);

public sealed record AnalysisBatchItem(Guid MatchGuid, Guid? RetryAttemptId);

public sealed partial class FolderStore
{
    public const string RawRole = "raw";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private int _lastMatchId = -1;

    public FolderStore(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    /// <summary>Serialises the read-modify-write steps (match ids, upserts); the stand-in is not built for load.</summary>
    public object Gate { get; } = new();

    /// <summary>User ids, roles and upload ids become folder names, so only plain names are let in.</summary>
    public static bool IsName(string? value) => value is not null && NameRegex().IsMatch(value);

    [GeneratedRegex("^[A-Za-z0-9_-]{1,128}$")]
    private static partial Regex NameRegex();

    /// <summary>
    /// A user's GUID, named after the uid the way the agent names its local user (a version-5 GUID: SHA-1 of
    /// a fixed namespace and the uid), so that the agent's local user and the API's user are one player.
    /// </summary>
    public static Guid UserGuidOf(string uid)
    {
        var hash = SHA1.HashData([.. new Guid("A7F3E8D4-5C2B-4F1A-9E3D-6B8C7A5F4E2D").ToByteArray(), .. System.Text.Encoding.UTF8.GetBytes(uid)]);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16));
    }

    public string UserDir(string uid) => Path.Combine(Root, "users", uid);
    public string MatchDir(string uid, Guid match) => Path.Combine(UserDir(uid), "matches", match.ToString("D"));
    public string MatchFile(string uid, Guid match) => Path.Combine(MatchDir(uid, match), "match.json");
    public string FileRecord(string uid, Guid match, string role) => Path.Combine(MatchDir(uid, match), "files", role + ".json");
    public string ShareFile(string uid, Guid match) => Path.Combine(MatchDir(uid, match), "share.json");
    public string ProfileFile(string uid) => Path.Combine(UserDir(uid), "profile.json");
    public string RankFile(string uid) => Path.Combine(UserDir(uid), "rank-observations.jsonl");
    public string UploadDir(string uploadId) => Path.Combine(Root, "uploads", uploadId);
    public string PartFile(string uploadId, int partNumber) => Path.Combine(UploadDir(uploadId), "parts", partNumber.ToString());

    public static string BlobName(Guid match, string role) => $"{match:D}/{role}";
    public string BlobPath(string uid, string blobName) => Path.Combine(UserDir(uid), "blobs", blobName);

    public T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;

    public void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, overwrite: true);
    }

    public JsonObject? Match(string uid, Guid match) => Read<JsonObject>(MatchFile(uid, match));

    /// <summary>Every stored match of a user.</summary>
    public IEnumerable<JsonObject> Matches(string uid)
    {
        var dir = Path.Combine(UserDir(uid), "matches");
        if (!Directory.Exists(dir)) yield break;
        foreach (var file in Directory.EnumerateFiles(dir, "match.json", SearchOption.AllDirectories))
        {
            if (Read<JsonObject>(file) is { } match) yield return match;
        }
    }

    public List<RecordedFile> Files(string uid, Guid match)
    {
        var dir = Path.Combine(MatchDir(uid, match), "files");
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.json").Select(f => Read<RecordedFile>(f)!).OrderBy(f => f.Role).ToList()
            : [];
    }

    /// <summary>
    /// The roles something on the server waits for: a share of a match whose raw recording is not in yet.
    /// These are the only uploads a free account may make, as they don't go into the library.
    /// </summary>
    public List<string> PendingRoles(string uid, Guid match) =>
        File.Exists(ShareFile(uid, match)) && !File.Exists(FileRecord(uid, match, RawRole)) ? [RawRole] : [];

    /// <summary>Server-side match ids: one counter for the whole store, kept beside the data.</summary>
    public int NextMatchId()
    {
        lock (Gate)
        {
            var path = Path.Combine(Root, "last-match-id");
            if (_lastMatchId < 0)
            {
                _lastMatchId = File.Exists(path) ? int.Parse(File.ReadAllText(path)) : 0;
            }

            _lastMatchId++;
            File.WriteAllText(path, _lastMatchId.ToString());
            return _lastMatchId;
        }
    }

    public long StorageUsedBytes(string uid)
    {
        var dir = Path.Combine(UserDir(uid), "blobs");
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
            : 0;
    }

    public static bool IsOverQuota(long usedBytes) => usedBytes >= FreePlan.StorageQuotaBytes;

    public UploadSession? Session(string uploadId) =>
        IsName(uploadId) ? Read<UploadSession>(Path.Combine(UploadDir(uploadId), "session.json")) : null;

    public void SaveSession(UploadSession session) => Write(Path.Combine(UploadDir(session.UploadId), "session.json"), session);

    /// <summary>Copies a request body into a file, returning its length and hex MD5 (the store's ETag).</summary>
    public static async Task<(long Size, string Md5)> SaveAsync(Stream body, string path, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        long size = 0;
        await using (var file = File.Create(temp))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                md5.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                size += read;
            }
        }

        File.Move(temp, path, overwrite: true);
        return (size, Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant());
    }

    public static string Md5Of(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(MD5.HashData(file)).ToLowerInvariant();
    }
}
