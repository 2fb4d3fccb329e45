using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application;

/// <summary>
/// Durable record of one multipart upload session, so a restart resumes from the last part boundary
/// instead of re-sending the whole file. Resume also requires the local file to be byte-identical to what
/// the parts were cut from - <see cref="FileTag"/>.
/// </summary>
public sealed record UploadSessionRecord(
    Guid MatchGuid,
    string Role,
    string BlobName,
    string UploadId,
    string FileTag,
    long PartSizeBytes,
    DateTime CreatedAtUtc,
    // Kept so an older ledger still deserializes rather than being dropped as unreadable.
    Guid? UploadSessionId = null);

/// <inheritdoc cref="UploadSessionStore"/>
public interface IUploadSessionStore
{
    UploadSessionRecord? TryGet(Guid matchGuid, string role);
    void Save(UploadSessionRecord record);
    void Remove(Guid matchGuid, string role);
}

/// <summary>
/// File-per-session store under a dedicated directory (one JSON per match+role).
/// </summary>
public sealed class UploadSessionStore : IUploadSessionStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _directory;
    private readonly ILogger<UploadSessionStore> _logger;
    private readonly object _gate = new();

    public UploadSessionStore(IOptions<DataSyncOptions> options, ILogger<UploadSessionStore> logger)
    {
        _directory = Environment.ExpandEnvironmentVariables(options.Value.UploadSessionDirectory);
        _logger = logger;
    }

    /// <summary>Returns the saved session for a match+role, or null when none exists/is readable.</summary>
    public UploadSessionRecord? TryGet(Guid matchGuid, string role)
    {
        var path = PathFor(matchGuid, role);
        lock (_gate)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                // Deserialize can also return null for a literal "null" file; that is returned as
                // a missing session.
                return JsonSerializer.Deserialize<UploadSessionRecord>(File.ReadAllText(path), Json);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger.LogWarning(ex, "Discarding unreadable upload session ledger {Path}", path);
                // A corrupt ledger is deleted, so the next upload starts a fresh multipart session
                // rather than failing on every resume.
                TryDelete(path);
                return null;
            }
        }
    }

    /// <summary>Writes the session record (create a fresh one, or rewrite the same one).</summary>
    public void Save(UploadSessionRecord record)
    {
        var path = PathFor(record.MatchGuid, record.Role);
        lock (_gate)
        {
            // The directory is created on first save, so a missing directory only means "no
            // sessions" to TryGet and Remove.
            Directory.CreateDirectory(_directory);
            File.WriteAllText(path, JsonSerializer.Serialize(record, Json));
        }
    }

    /// <summary>Drops the record once a match+role has committed for good.</summary>
    public void Remove(Guid matchGuid, string role)
    {
        lock (_gate)
        {
            TryDelete(PathFor(matchGuid, role));
        }
    }

    private string PathFor(Guid matchGuid, string role)
        => Path.Combine(_directory, $"{matchGuid:N}.{role.ToLowerInvariant()}.json");

    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not delete upload session ledger {Path}", path);
        }
    }
}
