/*
 * Derives effective settings from user settings under EntitlementCaps, either for the whole
 * settings object or for recording alone, and reports the keys whose values were clamped.
 */
using VelveNo.Policies;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

public interface IEffectiveSettingsProvider
{
    (VelveNoAppSettings effective, string[] clampedKeys) Compute(VelveNoAppSettings user, EntitlementCaps caps);
    (EffectiveRecordingConfig config, string[] clampedKeys) ComputeRecording(RecordingSettings user, EntitlementCaps caps);
}
