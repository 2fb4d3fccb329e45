namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

/// <summary>
/// Row shape for the local-only finalization attempt journal (written during finalization,
/// resumed on startup). RecordingJson holds the serialized <c>InProgressRecording</c>
/// checkpoint that survives Track process crashes, so the resume logic can finalise
/// abandoned bundles from scratch. OwnerLocalUserId keeps attempt ownership scoped to the
/// local user, so a shared PC never runs or resumes another user's recordings.
/// </summary>
public sealed record FinalizationJournalRow(
    Guid MatchGuid,
    Guid SessionGuid,
    Guid RecordingGuid,
    string Status,
    FinalizationFailureCode? FailureCode,
    string? FailureDetail,
    int AttemptCount,
    string VideoPath,
    string ContextJson,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    string? RecordingJson = null,
    int? OwnerLocalUserId = null);
