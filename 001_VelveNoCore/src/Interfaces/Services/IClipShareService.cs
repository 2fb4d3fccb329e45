/*
 * Declares a service for clip uploads, each call addressed by requester Steam id, match id and
 * round index, with issue, complete and abort operations that all answer through one outcome
 * record.
 */
using VelveNo.Models.DTO.Coaching;
using VelveNo.Models.Requests;


namespace VelveNo.Core.Interfaces.Services;

public interface IClipShareService
{
    Task<ClipShareUploadOutcome> IssueClipUploadAsync(
        string requesterSteamId,
        string matchId,
        int roundIndex,
        ClipUploadRequest request,
        CancellationToken ct = default);

    Task<ClipShareUploadOutcome> CompleteClipUploadAsync(
        string requesterSteamId,
        string matchId,
        int roundIndex,
        ClipUploadCompleteRequest request,
        CancellationToken ct = default);

    Task<ClipShareUploadOutcome> AbortClipUploadAsync(
        string requesterSteamId,
        string matchId,
        int roundIndex,
        ClipUploadAbortRequest request,
        CancellationToken ct = default);
}

/// <summary>
/// One record encodes three states: a set Upload means success, a set RefusalCode with
/// RefusalDetail means refused, and ClipFound false means no clip.
/// </summary>
public sealed record ClipShareUploadOutcome(
    ClipShareUploadResponse? Upload,
    string? RefusalCode,
    string? RefusalDetail,
    bool ClipFound)
{
    public static ClipShareUploadOutcome Issued(ClipShareUploadResponse upload)
        => new(upload, null, null, ClipFound: true);

    /// <summary>
    /// Not-found is the only shape with ClipFound false and every other field null.
    /// </summary>
    public static ClipShareUploadOutcome NotFound()
        => new(null, null, null, ClipFound: false);

    /// <summary>
    /// A refusal still reports ClipFound true, so callers tell it apart from success by the null
    /// Upload and set RefusalCode.
    /// </summary>
    public static ClipShareUploadOutcome Refused(string code, string detail)
        => new(null, code, detail, ClipFound: true);
}
