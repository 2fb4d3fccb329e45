/*
 * Counts a user's usage of one usage type within a start-to-end period, tagged with the plan id
 * and linked to the user.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class MlusageTracking
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string UsageType { get; set; } = null!;

    public int UsageCount { get; set; }

    public DateTime PeriodStart { get; set; }

    public DateTime PeriodEnd { get; set; }

    public string PlanId { get; set; } = null!;

    public DateTime? CreatedAtUtc { get; set; }

    public virtual User User { get; set; } = null!;
}
