using VelveNo.Models.Content;

namespace VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

/// <summary>
/// Describes the classification of validation failure.
/// </summary>
public enum ContentValidationFailureKind
{
    /// <summary>
    /// Kinds are kept in one enum so callers can branch on why content was refused instead of
    /// parsing messages.
    /// </summary>
    SchemaIncompatible,
    VersionIncompatible,
    GuardViolation,
    ResourceLimit,
    MalformedData,
    SecurityViolation,
    DependencyMissing,
    IntegrityFailure
}

/// <summary>
/// Port for validating downloaded game content against schema, version, and constraints.
/// </summary>
public interface IContentValidator<T> where T : class
{
    /// <summary>
    /// Validates the content object.
    /// </summary>
    ContentValidationResult Validate(T content);

    /// <summary>
    /// Gets the inclusive schema version range supported by this validator.
    /// </summary>
    (int MinSchemaVersion, int MaxSchemaVersion) GetSupportedSchemaRange();

    /// <summary>
    /// Checks whether the given content version is functionally supported by the client.
    /// </summary>
    bool IsVersionCompatible(string version);
}
