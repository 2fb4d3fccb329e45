using VelveNo.Models.Content;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;

/// <summary>
/// Event arguments for detection-policy content changes.
/// </summary>
public sealed class PolicyChangedEventArgs : EventArgs
{
    /// <summary>
    /// Game ID that changed.
    /// </summary>
    public string GameId { get; }

    /// <summary>
    /// Previous content provenance (null for initial load).
    /// </summary>
    public ContentProvenance? OldProvenance { get; }

    /// <summary>
    /// New content provenance.
    /// </summary>
    public ContentProvenance NewProvenance { get; }

    /// <summary>
    /// Type of version change if authored-version metadata is present in the change model.
    /// </summary>
    public ContentVersionChange? VersionChange { get; }

    /// <summary>
    /// Summary of policy changes.
    /// </summary>
    public PolicyChangeSummary Summary { get; }

    /// <summary>
    /// No null checks are made, so callers must supply a non-null summary and new provenance. A
    /// null old provenance marks the first load.
    /// </summary>
    public PolicyChangedEventArgs(
        string gameId, 
        ContentProvenance? oldProvenance,
        ContentProvenance newProvenance,
        ContentVersionChange? versionChange, 
        PolicyChangeSummary summary)
    {
        GameId = gameId;
        OldProvenance = oldProvenance;
        NewProvenance = newProvenance;
        VersionChange = versionChange;
        Summary = summary;
    }
}

/// <summary>
/// Summary of policy changes.
/// </summary>
public sealed record PolicyChangeSummary(
    string PolicyVersion,
    int SchemaVersion,
    string ContentHash,
    int RuleCount,
    int KeywordCategoryCount,
    int PatternCategoryCount
);
