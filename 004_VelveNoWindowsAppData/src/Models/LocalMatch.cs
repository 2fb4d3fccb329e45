/*
 * Describes one recorded match: its owner by LocalUserId, game and lobby details, scores and
 * ratings, input device, capture timestamps, upload and sync flags, and stored JSON. Other local
 * tables reference MatchGuid, and deleting the match cascades to their rows.
 */
namespace VelveNo.WindowsApp.Data.Models;

using System;
using System.ComponentModel.DataAnnotations.Schema;

public class LocalMatch
{
    public int Id { get; set; }
    /// <summary>
    /// Must be set before insert and kept stable: as an alternate key it cannot change once
    /// tracked, it must be unique, and child rows point at it.
    /// </summary>
    public Guid MatchGuid { get; set; }
    
    public int LocalUserId { get; set; }
    public DateTime StartTime { get; set; }
    public string? Game { get; set; }
    public string? LobbyType { get; set; }
    public int? StartingSR { get; set; }
    public int? EndingSR { get; set; }
    public string? MapName { get; set; }
    public string? GameMode { get; set; }
    public string? ModeId { get; set; }
    public string? ModeVariant { get; set; }
    public string? PrivateGameCode { get; set; }
    public bool? EndedByHost { get; set; }
    public int? LobbyBots { get; set; }
    public string? MatchResult { get; set; }
    public int? TeamScore { get; set; }
    public int? OpposingTeamScore { get; set; }
    public string? InputType { get; set; }
    public string? ControllerName { get; set; }
    public string? ExternalMatchId { get; set; }
    public long? FirstFrameTimestampWgc { get; set; }
    public long? FirstFrameTimestampController { get; set; }
    public bool IsDataUploaded { get; set; } = false;
    public bool IsRecordSynced { get; set; } = false;
    public string? RecordingSettingsJson { get; set; }
    
    // Telemetry JSON string
    public string? TelemetryJson { get; set; }
    
    // Duration of the video recording in milliseconds
    public int? DurationMs { get; set; }
    
    // Tracks when the row was last touched.
    public DateTime UpdatedAtUtc { get; set; }

    public bool IsProtected { get; set; } = false;

    // Navigation property
    public virtual LocalUser? LocalUser { get; set; }

    // Not stored in the database.
    [NotMapped]
    public bool IsSRUpdatePending { get; set; }
}
