namespace VelveNo.Models.DTO;

/// <summary>An uploaded match file the agent confirms; the server answers with its storage class.</summary>
public class MatchFileDto
{
    public string Role { get; set; } = string.Empty;
    public string? BlobName { get; set; }
    public long SizeBytes { get; set; }
    public string? ChecksumSha256 { get; set; }
    public bool IsUploaded { get; set; }
    public Guid? UploadSessionId { get; set; }
    public bool KeepInLibrary { get; set; }
    public string? StorageClass { get; set; }
}

public class StorageQuotaDto
{
    public long UsedBytes { get; set; }
    public long QuotaBytes { get; set; }
    public double UsedPercent { get; set; }
    public string PlanId { get; set; } = string.Empty;
    public bool IsOverQuota { get; set; }
}

/// <summary>The analysis quota of the current period; LifetimeLimit is null when there is none.</summary>
public class MLQuotaDto
{
    public int UsedThisMonth { get; set; }
    public int MonthlyLimit { get; set; }
    public int Remaining { get; set; }
    public string PlanId { get; set; } = string.Empty;
    public bool CanAnalyze { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public int LifetimeUsed { get; set; }
    public int? LifetimeLimit { get; set; }
}

/// <summary>A ranked SR read from the lobby, posted by the agent.</summary>
public class RankObservationDto
{
    public string Game { get; set; } = string.Empty;
    public int Sr { get; set; }
    public double Confidence { get; set; }
    public DateTime ObservedAtUtc { get; set; }
}
