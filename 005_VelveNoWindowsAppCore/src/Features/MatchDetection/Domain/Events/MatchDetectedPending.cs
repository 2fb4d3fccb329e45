using System.Text;

using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Intermediate domain event capturing OCR-detected match data pending acceptance.
/// </summary>
/// <param name="SessionId">Game session the match was observed in.</param>
/// <param name="GameId">Game identifier.</param>
/// <param name="MapName">Detected map name. May be null if OCR missed it.</param>
/// <param name="GameMode">Detected game mode. May be null.</param>
/// <param name="TeamComposition">Detected team composition. May be null.</param>
/// <param name="ServerRegion">Detected server region. May be null.</param>
/// <param name="MatchId">Detected match identifier. May be null.</param>
/// <param name="Confidence">OCR confidence score.</param>
/// <param name="SnapshotTimestampTicks">Timestamp of the snapshot used for analysis.</param>
/// <param name="PolicyVersion">Version of the acceptance policy used.</param>
/// <param name="StrategyVersion">Version of the detection strategy that produced this event.</param>
/// <param name="RoiSetId">ROI set identifier used during OCR.</param>
/// <param name="DetectionRegions">ROI names that were captured and analyzed.</param>
/// <param name="RawText">Raw OCR text mapped per captured ROI.</param>
/// <param name="Metadata">Optional evidence metadata.</param>
public sealed record MatchDetectedPending(
    GameSessionId SessionId,
    string GameId,
    string? MapName,
    string? GameMode,
    string? TeamComposition,
    string? ServerRegion,
    string? MatchId,
    double Confidence,
    long SnapshotTimestampTicks,
    string PolicyVersion,
    string StrategyVersion,
    string RoiSetId,
    IReadOnlyList<string> DetectionRegions,
    IReadOnlyDictionary<string, string> RawText,
    IReadOnlyDictionary<string, string>? Metadata
) : DomainEvent
{
    /// <inheritdoc/>
    public override string ToString()
    {
        // Same layout as the compiler's record ToString: "MatchDetectedPending { members }".
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("MatchDetectedPending");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder)) stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base contributes the shared event fields, and a separator follows only if it printed
        // any.
        if (base.PrintMembers(builder)) builder.Append(", ");
        builder.Append("SessionId = ");
        builder.Append(SessionId.ToString());
        builder.Append(", GameId = ");
        builder.Append(GameId);
        // Null map, mode, composition, region and match id print as nothing after "=", since
        // appending a null string is a no-op.
        builder.Append(", MapName = ");
        builder.Append(MapName);
        builder.Append(", GameMode = ");
        builder.Append(GameMode);
        builder.Append(", TeamComposition = ");
        builder.Append(TeamComposition);
        builder.Append(", ServerRegion = ");
        builder.Append(ServerRegion);
        builder.Append(", MatchId = ");
        builder.Append(MatchId);
        builder.Append(", Confidence = ");
        // Confidence is formatted with the current culture, so the decimal separator changes with
        // locale.
        builder.Append(Confidence.ToString());
        builder.Append(", SnapshotTimestampTicks = ");
        builder.Append(SnapshotTimestampTicks.ToString());
        builder.Append(", PolicyVersion = ");
        builder.Append(PolicyVersion);
        builder.Append(", StrategyVersion = ");
        builder.Append(StrategyVersion);
        builder.Append(", RoiSetId = ");
        builder.Append(RoiSetId);
        // DetectionRegions, RawText and Metadata print their type names rather than their
        // contents, keeping raw recognized text out of log lines.
        builder.Append(", DetectionRegions = ");
        builder.Append(DetectionRegions);
        builder.Append(", RawText = ");
        builder.Append(RawText);
        builder.Append(", Metadata = ");
        builder.Append(Metadata);
        return true;
    }

    /// <summary>Deconstructs the event for pattern matching and unpacking.</summary>
    public void Deconstruct(
        out GameSessionId SessionId,
        out string GameId,
        out string? MapName,
        out string? GameMode,
        out string? TeamComposition,
        out string? ServerRegion,
        out string? MatchId,
        out double Confidence,
        out long SnapshotTimestampTicks,
        out string PolicyVersion,
        out string StrategyVersion,
        out string RoiSetId,
        out IReadOnlyList<string> DetectionRegions,
        out IReadOnlyDictionary<string, string> RawText,
        out IReadOnlyDictionary<string, string>? Metadata)
    {
        // References are copied as they are; callers get the same list and dictionary instances,
        // not copies.
        SessionId = this.SessionId;
        GameId = this.GameId;
        MapName = this.MapName;
        GameMode = this.GameMode;
        TeamComposition = this.TeamComposition;
        ServerRegion = this.ServerRegion;
        MatchId = this.MatchId;
        Confidence = this.Confidence;
        SnapshotTimestampTicks = this.SnapshotTimestampTicks;
        PolicyVersion = this.PolicyVersion;
        StrategyVersion = this.StrategyVersion;
        RoiSetId = this.RoiSetId;
        DetectionRegions = this.DetectionRegions;
        RawText = this.RawText;
        Metadata = this.Metadata;
    }
}
