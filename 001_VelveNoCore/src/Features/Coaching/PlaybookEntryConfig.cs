/*
 * Describes one curated playbook entry as text fields plus drill and metric id lists; every string
 * starts empty and every list starts as a new empty list, so none is null by default.
 */
using System.Collections.Generic;

namespace VelveNo.Core.Features.Coaching;

/// <summary>
/// One curated playbook cell — keyed by game/tier/skill.
/// </summary>
public sealed class PlaybookEntryConfig
{
    public string PlaybookId { get; set; } = string.Empty;
    public string BandTier { get; set; } = string.Empty;
    public string SkillArea { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string WhyItLeaks { get; set; } = string.Empty;
    public string WhatGoodLooksLike { get; set; } = string.Empty;
    public List<string> Drills { get; set; } = new();
    public List<string> MetricIds { get; set; } = new();
}
