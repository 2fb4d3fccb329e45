using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>Result returned by <see cref="IRecordingLifecycleService.StartAsync"/>.</summary>
/// <param name="RecordingId">Identifier of the newly (or existing) recording.</param>
/// <param name="IsNew">
/// <c>true</c> when the start was accepted; <c>false</c> when the call was
/// idempotently dropped (service already active or intentionally blocked).
/// </param>
/// <param name="TempPath">Absolute path of the in-progress file.</param>
/// <param name="FinalPath">Absolute path the file will be moved to on success.</param>
public sealed record RecordingStartResult(
    RecordingId RecordingId,
    bool IsNew,
    string TempPath,
    string FinalPath);
