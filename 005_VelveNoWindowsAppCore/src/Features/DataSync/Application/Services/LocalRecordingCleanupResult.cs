namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// What <see cref="ILocalRecordingCleanupService.CleanupAsync"/> did about a recording's local MKV/MP4 files.
/// </summary>
/// <param name="Outcome">See <see cref="LocalRecordingCleanupOutcome"/>.</param>
/// <param name="Note">
/// Human-readable detail for <see cref="RecordingUploadStateEntity.LocalCleanupNote"/> - set whenever cleanup
/// hit anything unexpected, otherwise null.
/// </param>
/// <param name="Error">
/// The full technical error for <see cref="RecordingUploadStateEntity.LocalCleanupError"/>, or null.
/// </param>
public sealed record LocalRecordingCleanupResult(
    LocalRecordingCleanupOutcome Outcome,
    string? Note,
    string? Error = null);
