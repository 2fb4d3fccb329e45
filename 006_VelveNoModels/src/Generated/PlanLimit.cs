/*
 * Per-plan limits keyed by plan id: storage bytes, retention days and monthly analysis cap.
 */
namespace VelveNo.Models.Generated;

public partial class PlanLimit
{
    public string PlanId { get; set; } = null!;

    public long CloudStorageBytes { get; set; }

    public int RetentionDays { get; set; }

    public int MonthlyAnalysisCap { get; set; }
}
