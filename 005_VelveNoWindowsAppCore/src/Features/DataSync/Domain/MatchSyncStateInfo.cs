/*
 * Plain data shapes that report how a match's sync state compares between this machine and the
 * remote store, at match level and per file role, with string lists of files missing locally or
 * remotely.
 */
namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain;

public class MatchSyncStateInfo
{
    public MatchSyncStatus Status { get; set; }
    public bool HasLocalMatch { get; set; }
    public bool HasRemoteMatch { get; set; }
    public List<MatchFileSyncInfo> Files { get; set; } = new();
    public List<string> MissingLocalFiles { get; set; } = new();
    public List<string> MissingRemoteFiles { get; set; } = new();
}

public class MatchFileSyncInfo
{
    public string Role { get; set; } = string.Empty;
    public bool HasLocal { get; set; }
    public string? LocalPath { get; set; }
    public bool HasRemote { get; set; }
    public string? RemoteBlobName { get; set; }
    public bool IsUploaded { get; set; }
    public long? SizeBytes { get; set; }
    public int? DurationMs { get; set; }
}
