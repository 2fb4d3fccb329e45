using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Events;

/// <summary>
/// Domain event raised when the recording settings change and capture components should reconfigure.
/// </summary>
public sealed record RecordingSettingsChanged : DomainEvent
{
    /// <summary>
    /// Gets the previous recording configuration.
    /// </summary>
    public required RecordingSettings OldSettings { get; init; }

    /// <summary>
    /// Gets the new recording configuration.
    /// </summary>
    public required RecordingSettings NewSettings { get; init; }

    /// <summary>
    /// Public constructor for raising new events: it rejects null settings and stamps schema
    /// version 1.
    /// </summary>
    [SetsRequiredMembers]
    public RecordingSettingsChanged(
        RecordingSettings oldSettings,
        RecordingSettings newSettings)
    {
        // Both snapshots are required, so consumers can compare old against new without null
        // checks.
        OldSettings = oldSettings ?? throw new ArgumentNullException(nameof(oldSettings));
        NewSettings = newSettings ?? throw new ArgumentNullException(nameof(newSettings));
        SchemaVersion = 1;
    }

    /// <summary>
    /// Used by System.Text.Json to rehydrate stored events; metadata passes through unchanged and
    /// it skips the null checks done by the public constructor.
    /// </summary>
    [JsonConstructor]
    [SetsRequiredMembers]
    internal RecordingSettingsChanged(
        RecordingSettings oldSettings,
        RecordingSettings newSettings,
        DateTimeOffset occurredAt,
        Guid eventId,
        Guid? correlationId,
        Guid? causationId,
        int schemaVersion)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        OldSettings = oldSettings;
        NewSettings = newSettings;
    }
}
