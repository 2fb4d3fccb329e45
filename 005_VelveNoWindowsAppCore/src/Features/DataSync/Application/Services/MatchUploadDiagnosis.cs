namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// One entry in an upload diagnosis result: what is blocking the upload, plus the raw
/// per-file error when one is known.
/// </summary>
public sealed record MatchUploadDiagnosis(MatchUploadBlocker Blocker, string? LastError = null);
