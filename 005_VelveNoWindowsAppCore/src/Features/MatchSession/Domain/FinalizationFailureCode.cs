using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain;

/// <summary>
/// Closed vocabulary of finalization failure codes shared by the durable
/// finalization journal and the event/status envelope. Numbering starts at
/// <see cref="NoFinalPath"/>, and serializes as its member name, never a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FinalizationFailureCode
{
    /// <summary>
    /// Written by name to both the journal and envelopes, so a rename breaks stored rows but
    /// reordering does not. NoFinalPath is the default value 0.
    /// </summary>
    NoFinalPath,
    FileMissing,
    PartialOnly,
    NoAuthUser,
    NoLocalUser,
    MetadataExtractionFailed,
    PersistenceError,
    Unexpected,
    OrphanAdopted,
    NoPlayableVideo,
}
