/*
 * Request, item and response shapes for enqueuing a batch of match analyses. The request carries
 * one to 25 items, each naming a match and optionally a retry attempt. The response reports how
 * many items were accepted, the caller's monthly quota figures and one result per item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace VelveNo.Models.DTO;

public sealed class AnalysisBatchEnqueueRequestDto
{
    /// <summary>
    /// The MaxLength annotation below reads this constant, so changing it also moves the validated
    /// upper bound.
    /// </summary>
    public const int MaximumBatchSize = 25;

    [Required]
    [MinLength(1)]
    [MaxLength(MaximumBatchSize)]
    public List<AnalysisBatchItemRequestDto> Items { get; set; } = new();
}

public sealed class AnalysisBatchItemRequestDto
{
    public Guid MatchGuid { get; set; }
    public Guid? RetryAttemptId { get; set; }
}

public sealed class AnalysisBatchEnqueueResponseDto
{
    public int AcceptedCount { get; set; }
    public int? MonthlyLimit { get; set; }
    public int? UsedThisMonth { get; set; }
    public int? Remaining { get; set; }
    public bool QuotaRefreshRequired { get; set; }
    public DateTime PeriodEndUtc { get; set; }
    public List<AnalysisBatchItemResultDto> Items { get; set; } = new();
}

public sealed class AnalysisBatchItemResultDto
{
    public Guid MatchGuid { get; set; }
    public string Status { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string? Detail { get; set; }
    public Guid? AttemptId { get; set; }
    public List<string> UploadRoles { get; set; } = new();
    public bool QueueSendFailed { get; set; }
}
