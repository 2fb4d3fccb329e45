using VelveNo.Models.Generated;
using VelveNo.Models.DTO;

namespace VelveNo.Models.Mapping;

/// <summary>
/// Match mapping.
/// </summary>
public class MatchMapping
{
    /// <summary>
    /// Maps the database entity into its wire DTO.
    /// </summary>
    public static MatchDto ToDto(Match match) => new()
    {
        Id = match.Id,
        MatchGuid = match.MatchGuid,
        StartTime = match.StartTime,
        Game = match.Game,
        LobbyType = match.LobbyType,
        StartingSr = match.StartingSr,
        EndingSr = match.EndingSr,
        MapName = match.MapName,
        GameMode = match.GameMode,
        ModeId = match.ModeId,
        MatchResult = match.MatchResult,
        FirstFrameTimestampWgc = match.FirstFrameTimestampWgc,
        FirstFrameTimestampController = match.FirstFrameTimestampController,
        VideoUrl = match.MatchGuid == Guid.Empty ? null : $"/dashboard/matchvideo/{match.MatchGuid}",
        InputDataUrl = match.MatchGuid == Guid.Empty
            ? null
            : $"/dashboard/matchinputdata/{match.MatchGuid}",
        RecordingSettingsJson = match.RecordingSettingsJson,
        // an unreadable column maps to null
        AvailableInsights = AvailableInsightsDocument.TryParse(match.AvailableInsights, out var available)
            ? available
            : null,
        DurationMs = match.DurationMs,
        UpdatedAtUtc = match.UpdatedAtUtc,
    };

    /// <summary>
    /// Projects the DTO onto an entity, writing over a fetched one when one is passed.
    /// </summary>
    public static Match ToEntity(MatchDto dto, int userId, Match? match = null)
    {
        // A fetched entity is written over in place; otherwise a new one starts with Id 0.
        match ??= new Match();

        // A new entity keeps Id 0 even if the DTO carries an id, and an existing one keeps its own key.
        match.MatchGuid = dto.MatchGuid;
        match.UserId = userId;
        match.StartTime = dto.StartTime;
        // The required fields throw ArgumentException, but only after the earlier fields have been
        // assigned, so a passed-in entity can be left partly overwritten.
        match.Game = dto.Game ?? throw new ArgumentException("Game is required", nameof(dto));
        match.LobbyType = dto.LobbyType;
        match.StartingSr = dto.StartingSr;
        match.EndingSr = dto.EndingSr;
        match.MapName = dto.MapName ?? throw new ArgumentException("MapName is required", nameof(dto));
        match.GameMode = dto.GameMode ?? throw new ArgumentException("GameMode is required", nameof(dto));
        match.ModeId = dto.ModeId;
        match.MatchResult = dto.MatchResult;
        match.FirstFrameTimestampWgc = dto.FirstFrameTimestampWgc;
        match.FirstFrameTimestampController = dto.FirstFrameTimestampController;
        match.RecordingSettingsJson = dto.RecordingSettingsJson;
        match.DurationMs = dto.DurationMs;
        // an agent upsert with no timestamp is stamped with the current time
        match.UpdatedAtUtc = dto.UpdatedAtUtc ?? DateTime.UtcNow;
        return match;
    }
}
