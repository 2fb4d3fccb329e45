/*
 * Entity for a shared match or clip link. It holds the share token and public id, view counters,
 * an optional clip time window, moderation state and the progress of a rendered video whose status
 * starts at "Pending". It links to its match, an optional clip, the owning user, and the reports
 * and appeals filed against it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Generated;

public partial class MatchShare
{
    public int Id { get; set; }

    public int MatchId { get; set; }

    public string ShareToken { get; set; } = null!;

    public int UserId { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? ExpiresAtUtc { get; set; }

    public int ViewCount { get; set; }

    public string? CallFightId { get; set; }

    public Guid? CallFightChallengeId { get; set; }

    public string? CallFightReviewHash { get; set; }

    public DateTime? LastViewedAtUtc { get; set; }

    public bool IsActive { get; set; }

    public bool ShowInputs { get; set; }

    public Guid PublicId { get; set; }

    public string RenditionStatus { get; set; } = "Pending";

    public string? RenditionKey { get; set; }

    public string? RenditionSha256 { get; set; }

    public long? RenditionSizeBytes { get; set; }

    public DateTime? RenditionReadyAtUtc { get; set; }

    public string? RenditionError { get; set; }

    public Guid? RenditionAttemptId { get; set; }

    public DateTime? RenditionRequestedAtUtc { get; set; }

    public int? ClipId { get; set; }

    /// <summary>
    /// StartMs and EndMs are both nullable, so a share may carry no time window at all.
    /// </summary>
    public int? StartMs { get; set; }

    public int? EndMs { get; set; }

    public string? RenditionPosterKey { get; set; }

    public string? RenditionSourceKey { get; set; }

    public int? RenditionWidth { get; set; }

    public int? RenditionHeight { get; set; }

    /// <summary>
    /// Marked JsonIgnore, so System.Text.Json leaves this byte array out of serialized output.
    /// </summary>
    [JsonIgnore]
    public byte[] RowVersion { get; set; } = null!;

    public string ModerationState { get; set; } = null!;

    public DateTime? ModeratedAtUtc { get; set; }

    public bool? RequestedWatermark { get; set; }

    public virtual Match Match { get; set; } = null!;

    public virtual Clip? Clip { get; set; }

    public virtual User User { get; set; } = null!;

    /// <summary>
    /// Both collections start as empty lists, so a newly built share can be iterated without null
    /// checks.
    /// </summary>
    public virtual ICollection<ShareReport> ShareReports { get; set; } = new List<ShareReport>();

    public virtual ICollection<ShareAppeal> ShareAppeals { get; set; } = new List<ShareAppeal>();

    public bool WatermarkRefreshRequested { get; set; }
}
