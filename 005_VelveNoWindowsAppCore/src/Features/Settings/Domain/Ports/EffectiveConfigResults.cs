/*
 * Records returned for the effective recording, input, audio and storage configuration. Each
 * record carries the names of the fields that were clamped.
 */
using VelveNo.Policies;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

/// <summary>
/// CanStart says whether recording may begin, and BlockReason gives the text explaining why when it
/// may not.
/// </summary>
public sealed record EffectiveRecordingConfigResult(EffectiveRecordingConfig Config, bool CanStart, string BlockReason, string[] ClampedFields);

public sealed record EffectiveInputConfig(bool MouseEnabled, bool KeyboardEnabled, bool ControllerEnabled, string[] ClampedFields);

public sealed record EffectiveAudioConfig(bool MicEnabled, bool SpeakersEnabled, int Bitrate, string[] ClampedFields);

/// <summary>
/// When omitted, LowSpaceWarningGB is 5 and BlockedRecordingsPath is null; the storage cap is in
/// MB, while the warning threshold is in GB.
/// </summary>
public sealed record EffectiveStorageConfig(string RecordingsPath, long MaxStorageMb, int RetentionDays, bool AutoOrganize, string FileNamingPattern, string[] ClampedFields, int LowSpaceWarningGB = 5, string BlockedRecordingsPath = null);
