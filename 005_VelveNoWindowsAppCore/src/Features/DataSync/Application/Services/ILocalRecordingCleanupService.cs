namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Deletes a terminally finished recording's local files.
/// </summary>
/// <remarks>
/// <para>
/// Implemented by <see cref="LocalRecordingCleanupService"/>. Called by the upload state machine when a
/// recording becomes <c>ServerProcessed</c> with <c>LocalCleanupPending = true</c>, and by the startup resume
/// pass for such rows left over from an earlier run.
/// </para>
/// <para>
/// A cleanup that cannot prove the outputs really exist answers
/// <see cref="LocalRecordingCleanupOutcome.DeferredMissingOutputs"/>
/// and leaves everything, DB state included, untouched.
/// </para>
/// </remarks>
public interface ILocalRecordingCleanupService
{
    /// <summary>
    /// Deletes <see cref="RecordingUploadStateEntity.MkvFileName"/> and
    /// <see cref="RecordingUploadStateEntity.Mp4FileName"/> (never the CSV) when they are still cleanup-pending
    /// and listed among this recording's CSV's <c>OUTPUT_CREATED</c> lines. Clears
    /// <see cref="RecordingUploadStateEntity.LocalCleanupPending"/> on every path except the deferral.
    /// </summary>
    /// <param name="csvFileName">The triggering CSV.</param>
    /// <param name="ct">Observed at each await point.</param>
    /// <returns>The outcome and the note recorded for support, if any.</returns>
    Task<LocalRecordingCleanupResult> CleanupAsync(string csvFileName, CancellationToken ct);
}
