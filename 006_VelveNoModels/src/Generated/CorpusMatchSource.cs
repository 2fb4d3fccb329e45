/*
 * Links a match to the source video it was imported from. It holds the URL and video id, the
 * segment index with optional start and end seconds, and an edited-upload flag. It also keeps a
 * tier id, evidence JSON, the import time and an optional media release time.
 */
using System;

namespace VelveNo.Models.Generated;

public class CorpusMatchSource
{
    public int MatchId { get; set; }

    public string SourceUrl { get; set; } = null!;

    public string SourceVideoId { get; set; } = null!;

    public int SegmentIndex { get; set; }

    public double? SegmentStartSeconds { get; set; }

    public double? SegmentEndSeconds { get; set; }

    public bool IsEditedUpload { get; set; }

    public string TierId { get; set; } = null!;

    public string EvidenceJson { get; set; } = null!;

    public DateTime ImportedAtUtc { get; set; }

    public DateTime? MediaReleasedAtUtc { get; set; }

    public virtual Match Match { get; set; } = null!;
}
