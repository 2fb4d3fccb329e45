namespace VelveNo.Models.DTO;

/// <summary>
/// The structural variant of a match's mode. Variants are stored trimmed and lower-case; the known
/// ones are <see cref="Hardcore"/> and <see cref="Cdl"/>, and a match with neither has no variant.
/// </summary>
public static class MatchModeVariants
{
    public const string Hardcore = "hardcore";
    public const string Cdl = "cdl";

    /// <summary>The trimmed, lower-case variant, or <c>null</c> when blank.</summary>
    public static string? Normalize(string? variant) =>
        string.IsNullOrWhiteSpace(variant) ? null : variant.Trim().ToLowerInvariant();

    /// <summary>
    /// The variant a match DTO states: its variant when given, else "hardcore" when the older
    /// IsHardcore flag is set, else none.
    /// </summary>
    public static string? FromDto(string? modeVariant, bool? isHardcore) =>
        Normalize(modeVariant) ?? (isHardcore == true ? Hardcore : null);
}
