/*
 * Carries the recognized text for one cropped region, with optional token boxes, language and
 * rotation. The constructor rejects a blank region id and lowercases it and the language, leaving
 * text, confidence and tokens as passed.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

/// <summary>
/// OCR recognition result for a single cropped region.
/// </summary>
public sealed record OcrResult
{
    public string RegionId { get; }
    public string Text { get; }
    public float Confidence { get; }
    public IReadOnlyList<OcrToken>? Tokens { get; }
    public string? Language { get; }
    public float? Rotation { get; }

    public OcrResult(
        string regionId,
        string text,
        float confidence,
        IReadOnlyList<OcrToken>? tokens = null,
        string? language = null,
        float? rotation = null)
    {
        // Null, empty and whitespace-only ids all throw ArgumentException, so every instance has a
        // usable region key.
        if (string.IsNullOrWhiteSpace(regionId))
            throw new System.ArgumentException("RegionId must be non-empty", nameof(regionId));
        RegionId = regionId.ToLowerInvariant();
        Text = text;
        Confidence = confidence;
        Tokens = tokens;
        Language = language?.ToLowerInvariant();
        Rotation = rotation;
    }
}

/// <summary>
/// Token text and box values are stored as given; no unit or range is enforced here.
/// </summary>
public sealed record OcrToken(
    string Text,
    float Confidence,
    float X,
    float Y,
    float Width,
    float Height);
