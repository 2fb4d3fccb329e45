/*
 * Records a pending finalization for one match: session and recording ids, a status starting at
 * "Pending", failure details, an attempt count and captured JSON. The context keeps MatchGuid
 * unique, so each match has one row.
 */
using System;

namespace VelveNo.WindowsApp.Data.Models;

/// <summary>
/// Durable finalization intent row, keyed by MatchGuid (unique).
/// </summary>
public class LocalMatchFinalization
{
    public int Id { get; set; }

    public Guid MatchGuid { get; set; }
    public Guid SessionGuid { get; set; }
    public Guid RecordingGuid { get; set; }
    public string Status { get; set; } = "Pending";
    public string? FailureCode { get; set; }
    public string? FailureDetail { get; set; }
    public int AttemptCount { get; set; }

    public string? VideoPath { get; set; }

    public string? ContextJson { get; set; }

    public string? RecordingJson { get; set; }
    public int? OwnerLocalUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
