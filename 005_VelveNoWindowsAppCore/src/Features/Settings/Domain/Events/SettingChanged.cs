using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Events;

/// <summary>
/// Domain event raised when a persisted settings value changes.
/// </summary>
public sealed record SettingChanged : DomainEvent
{
    /// <summary>
    /// Gets the settings category.
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Gets the settings key.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Gets the JSON representation of the previous value.
    /// </summary>
    public string? OldValueJson { get; init; }

    /// <summary>
    /// Gets the JSON representation of the new value.
    /// </summary>
    public required string NewValueJson { get; init; }

    /// <summary>
    /// Used when a new change is raised. The old value may be null, for instance when a key is
    /// first set, but the category, key and new value may not.
    /// </summary>
    [SetsRequiredMembers]
    public SettingChanged(
        string category,
        string key,
        string? oldValueJson,
        string newValueJson)
    {
        Category = category ?? throw new ArgumentNullException(nameof(category));
        Key = key ?? throw new ArgumentNullException(nameof(key));
        NewValueJson = newValueJson ?? throw new ArgumentNullException(nameof(newValueJson));
        // No null check, since a missing previous value is valid.
        OldValueJson = oldValueJson;
        SchemaVersion = 1;
    }

    /// <summary>
    /// Deserialization path that keeps event metadata and stored values exactly as persisted.
    /// </summary>
    [JsonConstructor]
    [SetsRequiredMembers]
    internal SettingChanged(
        string category,
        string key,
        string? oldValueJson,
        string newValueJson,
        DateTimeOffset occurredAt,
        Guid eventId,
        Guid? correlationId,
        Guid? causationId,
        int schemaVersion)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        Category = category;
        Key = key;
        OldValueJson = oldValueJson;
        NewValueJson = newValueJson;
    }
}
