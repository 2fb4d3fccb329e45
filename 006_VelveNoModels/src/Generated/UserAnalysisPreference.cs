/*
 * Per user and game, an optional lobby type and an auto-analyze flag, with the update time.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class UserAnalysisPreference
{
    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    public string? LobbyTypeId { get; set; }

    public bool AutoAnalyze { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public virtual User User { get; set; } = null!;
}
