/*
 * Holds one detected entity as an immutable record. The type and any source are lowercased at
 * construction, so comparisons on them ignore case. Value, confidence and attributes are stored as
 * given.
 */
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

/// <summary>
/// Detected top-level entity.
/// </summary>
public sealed record EntityDetection
{
    public string Type { get; }
    public string Value { get; }
    public float Confidence { get; }
    public string? Source { get; }
    public IReadOnlyDictionary<string, object>? Attributes { get; }

    public EntityDetection(
        string type,
        string value,
        float confidence,
        string? source = null,
        IReadOnlyDictionary<string, object>? attributes = null)
    {
        // A null type throws here, because ToLowerInvariant is called on it directly.
        Type = type.ToLowerInvariant();
        Value = value;
        Confidence = confidence;
        Source = source?.ToLowerInvariant();
        Attributes = attributes;
    }
}
