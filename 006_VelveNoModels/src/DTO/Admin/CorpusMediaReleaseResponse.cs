namespace VelveNo.Models.DTO.Admin;

/// <summary>
/// Response shape for <c>POST /api/admin/corpus/{matchId}/release-media</c>.
/// Surfaces what the release actually deleted (production-tier R2 objects)
/// alongside the post-release role inventory so the CorpusBackfill page can
/// refresh a single row's UploadedRoles column without re-fetching the
/// whole status preview.
///
/// <para>Idempotent re-calls return zero <see cref="ObjectsReleased"/> — the
/// server only NULLs FK columns and only issues R2 deletes for keys that
/// haven't already been released. This makes "release" safe to retry
/// after partial failures without double-counting freed storage.</para>
/// </summary>
/// <param name="ObjectsReleased">
/// Number of distinct R2 objects this call actually deleted (NOT the count of
/// FK columns nulled — which can be higher if the same key is referenced from
/// multiple columns). Zero on a re-call where no production-tier role
/// remains.
/// </param>
/// <param name="StillUploadedRoles">
/// Roles still attached to the match after release — corpus-tier copies are
/// intentionally kept, so this is non-empty as soon as the match has any
/// corpus object.
/// </param>
/// <param name="MediaReleasedAtUtc">
/// Server timestamp stamped on this release call; mirrors the same column on
/// <c>KD.Match</c>. Null only if no production-tier uploads ever existed.
/// </param>
public sealed record CorpusMediaReleaseResponse(
    int ObjectsReleased,
    IReadOnlyList<string> StillUploadedRoles,
    DateTime? MediaReleasedAtUtc);
