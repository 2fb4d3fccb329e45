/*
 * Immutable description of one local file that belongs to a match, identified by its role and
 * local path. Create builds an entry that is not yet uploaded and has an empty checksum.
 * MarkAsUploaded returns a copy that carries the checksum and sets the uploaded flag.
 */
namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

public sealed record MatchFileInfo
{
    public string Role { get; init; } = string.Empty;

    public string LocalPath { get; init; } = string.Empty;

    public string BlobName { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public string Checksum { get; init; } = string.Empty;

    public bool IsUploaded { get; init; }

    /// <summary>
    /// <c>true</c> (the default) for a library copy; <c>false</c> marks a
    /// self-contained row.
    /// </summary>
    public bool IsLibraryCopy { get; init; } = true;

    public int? DurationMs { get; init; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public MatchFileInfo()
    {
    }

    /// <summary>
    /// IsLibraryCopy stays true, DurationMs stays null and CreatedAt holds the current UTC time,
    /// because the property initializers run before this body.
    /// </summary>
    public MatchFileInfo(
        string role,
        string localPath,
        string blobName,
        long sizeBytes,
        string checksum,
        bool isUploaded)
    {
        Role = role;
        LocalPath = localPath;
        BlobName = blobName;
        SizeBytes = sizeBytes;
        Checksum = checksum;
        IsUploaded = isUploaded;
    }

    public static MatchFileInfo Create(string role, string localPath, long? sizeBytes = null)
    {
        // BlobName is left empty and a null size is stored as 0. The checksum stays empty until
        // MarkAsUploaded supplies one.
        return new MatchFileInfo
        {
            Role = role,
            LocalPath = localPath,
            SizeBytes = sizeBytes ?? 0,
            Checksum = string.Empty,
            IsUploaded = false,
            CreatedAt = DateTime.UtcNow
        };
    }

    public MatchFileInfo MarkAsUploaded(string checksum) => this with
    {
        Checksum = checksum,
        IsUploaded = true
    };
}
