/*
 * Records one pattern hit in OCR text, with optional location (region, line, start, length) and
 * named groups. Pattern name and region id are lowercased at construction; every other value is
 * stored unchanged.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

/// <summary>
/// Detected pattern match.
/// </summary>
public sealed record PatternMatch
{
    public string PatternName { get; }
    public string Text { get; }
    public float Confidence { get; }
    public string? RegionId { get; }
    /// <summary>
    /// Line, Start and Length are independent optionals; nothing here checks that they are set
    /// together or fall within the text.
    /// </summary>
    public int? Line { get; }
    public int? Start { get; }
    public int? Length { get; }
    public IReadOnlyDictionary<string, string>? Groups { get; }

    public PatternMatch(
        string patternName,
        string text,
        float confidence,
        string? regionId = null,
        int? line = null,
        int? start = null,
        int? length = null,
        IReadOnlyDictionary<string, string>? groups = null)
    {
        PatternName = patternName.ToLowerInvariant();
        Text = text;
        Confidence = confidence;
        RegionId = regionId?.ToLowerInvariant();
        Line = line;
        Start = start;
        Length = length;
        Groups = groups;
    }
}
