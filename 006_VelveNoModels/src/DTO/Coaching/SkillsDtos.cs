namespace VelveNo.Models.DTO.Coaching;

/// <summary>
/// Reviewed playbook row for WOTC. Authored lines live in supplier tables and are resolved
/// server-side.
/// </summary>
public class PlaybookEntryDto
{
    public string PlaybookId { get; set; } = string.Empty;
    public string BandTier { get; set; } = string.Empty;
    public string SkillArea { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string WhyItLeaks { get; set; } = string.Empty;
    public string WhatGoodLooksLike { get; set; } = string.Empty;
    /// <summary>
    /// Drills and MetricIds are lists that may be empty; MetricIds links this entry to the metrics
    /// that brought it up.
    /// </summary>
    public List<string> Drills { get; set; } = [];
    public List<string> MetricIds { get; set; } = [];
}
