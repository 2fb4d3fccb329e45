using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain;

/// <summary>
/// Translates a <see cref="FinalizationFailureCode"/>
/// (stored in the finalization journal's ErrorCode column) into a
/// <see cref="MatchFailureCode"/> (the strongly-typed failure category carried
/// on the <see cref="MatchFinalized"/> response event).
/// </summary>
public static class FinalizationFailureCodeMapping
{
    /// <summary>
    /// Every FinalizationFailureCode must have an arm; an unmapped value throws
    /// ArgumentOutOfRangeException instead of defaulting, so a new code added to the enum fails
    /// loudly until it is mapped here.
    /// </summary>
    public static MatchFailureCode ToMatchFailureCode(FinalizationFailureCode code) => code switch
    {
        FinalizationFailureCode.NoFinalPath => MatchFailureCode.FinalizationNoFinalPath,
        FinalizationFailureCode.FileMissing => MatchFailureCode.FinalizationFileMissing,
        FinalizationFailureCode.PartialOnly => MatchFailureCode.FinalizationPartialOnly,
        FinalizationFailureCode.NoAuthUser => MatchFailureCode.FinalizationNoAuthUser,
        FinalizationFailureCode.NoLocalUser => MatchFailureCode.FinalizationNoLocalUser,
        FinalizationFailureCode.MetadataExtractionFailed => MatchFailureCode.FinalizationMetadataExtractionFailed,
        FinalizationFailureCode.PersistenceError => MatchFailureCode.FinalizationPersistenceError,
        FinalizationFailureCode.Unexpected => MatchFailureCode.FinalizationUnexpected,
        // OrphanAdopted is not a failure code; treat defensively as Unexpected
        // if it ever reaches the failure path.
        FinalizationFailureCode.OrphanAdopted => MatchFailureCode.FinalizationUnexpected,
        // NoPlayableVideo surfaces as EncoderCrash.
        FinalizationFailureCode.NoPlayableVideo => MatchFailureCode.EncoderCrash,
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unmapped FinalizationFailureCode"),
    };
}
