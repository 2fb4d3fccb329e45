/*
 * Holds the JSON shape of a transition table as snake_case properties, plus a validator for it.
 * The content provider deserializes into these nullable fields, rejects tables whose validator
 * result fails, and converts the rest into the domain model, filling in defaults for any missing
 * values.
 */
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// JSON model for transition table with phase transitions.
/// </summary>
public class TransitionTableJson
{
    /// <summary>
    /// A missing version is read as "1.0.0" both when converting and when extracting the content
    /// version.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("game_id")]
    public string? GameId { get; set; }

    [JsonPropertyName("transitions")]
    public List<TransitionJson>? Transitions { get; set; }

    [JsonPropertyName("debounce_settings")]
    public Dictionary<string, DebounceJson>? DebounceSettings { get; set; }
}

/// <summary>
/// JSON model for individual phase transition.
/// </summary>
public class TransitionJson
{
    /// <summary>
    /// Phase names are parsed into GamePhase ignoring case; if either side fails to parse, the
    /// provider skips that transition and logs a warning.
    /// </summary>
    [JsonPropertyName("from_phase")]
    public string? FromPhase { get; set; }

    [JsonPropertyName("event_id")]
    public string? EventId { get; set; }

    [JsonPropertyName("to_phase")]
    public string? ToPhase { get; set; }

    [JsonPropertyName("conditions")]
    public Dictionary<string, string>? Conditions { get; set; }

    /// <summary>
    /// A null priority becomes 0 in the domain model.
    /// </summary>
    [JsonPropertyName("priority")]
    public int? Priority { get; set; }
}

/// <summary>
/// JSON model for debounce configuration.
/// </summary>
public class DebounceJson
{
    /// <summary>
    /// Missing values default to a 5 second cooldown, RequireConsistentEvents false, and a
    /// ConsistentEventCount of 2.
    /// </summary>
    [JsonPropertyName("cooldown_period_seconds")]
    public int? CooldownPeriodSeconds { get; set; }

    [JsonPropertyName("require_consistent_events")]
    public bool? RequireConsistentEvents { get; set; }

    [JsonPropertyName("consistent_event_count")]
    public int? ConsistentEventCount { get; set; }
}

/// <summary>
/// Validator for transition tables.
/// </summary>
public class TransitionTableValidator : IContentValidator<TransitionTableJson>
{
    public ContentValidationResult Validate(TransitionTableJson? content)
    {
        if (content == null)
        {
            return ContentValidationResult.Failure("Transition table content is null", ContentValidationFailureKind.MalformedData);
        }

        // Basic validation
        if (string.IsNullOrWhiteSpace(content.GameId))
        {
            return ContentValidationResult.Failure("GameId is required", ContentValidationFailureKind.MalformedData);
        }

        // Only a null list fails here; an empty transitions list passes validation.
        if (content.Transitions == null)
        {
            return ContentValidationResult.Failure("Transitions list is required", ContentValidationFailureKind.MalformedData);
        }

        // No schema version checks for transition tables
        return ContentValidationResult.Success();
    }

    public (int MinSchemaVersion, int MaxSchemaVersion) GetSupportedSchemaRange()
    {
        return (1, 999); // All known schema versions
    }

    /// <summary>
    /// Every version string is accepted, including an empty one.
    /// </summary>
    public bool IsVersionCompatible(string version)
    {
        return true; // Accept any version
    }
}
