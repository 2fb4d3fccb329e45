namespace VelveNo.Models.DTO.Admin;

/// <summary>
/// Per-match read-model for the corpus backfill tool's status preview. Returned
/// by <c>AdminCorpusController.MatchStatus</c> and surfaced verbatim by
/// <c>CorpusClient.GetMatchStatusAsync</c>. Keep in sync with the server shape —
/// the WASM CorpusBackfill page casts straight into the same fields.
/// </summary>
/// <param name="MatchGuid">Match identifier as the server knows it.</param>
/// <param name="PlayerKey">STEAM_X:Y:Z form of the uploader. Null only when the KD.User row was deleted (FK rule has since been relaxed; matches can outlive their uploader).</param>
/// <param name="TierId">Legacy <see cref="Models.Analysis.RankTierV1"/> id, or null when the user has no elo.</param>
/// <param name="IsEditedUpload">True when <c>KD.Match.IsEdited</c> is set on the row.</param>
/// <param name="SourceUrl">Demo source URL — null for local-only uploads, populated for URL-ingest matches.</param>
/// <param name="AnalysisStatus">String form of <c>AnalysisStatus</c> enum (<c>Pending</c>/<c>Processing</c>/<c>Complete</c>/<c>Failed</c>/<c>Cancelled</c>) for direct rendering. Text rather than int so JSON consumers don't need a parallel enum hop.</param>
/// <param name="AttemptCount">Sanitiser-cascade attempt counter. Null for legacy rows.</param>
/// <param name="AnalysisError">Analyser error message, when present.</param>
/// <param name="PipelineVersion">e.g. <c>v5-100tick-attempt3</c>. Null for legacy rows.</param>
/// <param name="MetricCount">Count of <c>AnalysisResult</c> rows for this match.</param>
/// <param name="UploadedRoles">
/// <para>Which per-match media roles this match has production copies of — the presence of <c>KD.Match</c>'s <c>broadcast_uri</c> / <c>annotation_uri</c> / <c>voice_uri</c> / <c>raw_uri</c> foreign keys collapsed into a role list.</para>
/// <para>Decision matrix the CorpusBackfill page walks per match:</para>
/// <para><b>Keep training:</b> <c>IsEdited == true</c> OR <c>Broadcast</c> ∈ roles OR <c>Voice</c> ∈ roles OR <c>Annotation</c> ∈ roles.</para>
/// <para><b>Don't keep (eligible for storage-cost release):</b> <c>IsEdited != true</c> AND <c>Broadcast</c>, <c>Voice</c> AND <c>Annotation</c> ∉ roles. Note: <c>Raw</c> alone doesn't pin a match — it's the un-editorialized raw feed, not a training source.</para>
/// <para>Roles use the string form of <c>UploadRoleConfig.Key</c> (<c>"broadcast"</c> / <c>"annotation"</c> / <c>"voice"</c> / <c>"raw"</c>) for direct rendering. Empty list when the match has no production copies at all.</para>
/// </param>
public sealed record CorpusMatchStatusResponse(
    Guid MatchGuid,
    string? PlayerKey,
    string TierId,
    bool IsEditedUpload,
    string? SourceUrl,
    string AnalysisStatus,
    int? AttemptCount,
    string? AnalysisError,
    string? PipelineVersion,
    int MetricCount,
    IReadOnlyList<string> UploadedRoles,
    DateTime? MediaReleasedAtUtc);
