namespace VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

/// <summary>
/// The score kind a mode counts in, as the catalogs name it (points, rounds, kills...), in the
/// normalized, lower-case form that comparisons use.
/// </summary>
public static class ScoreKinds
{
    public const string Points = "points";

    /// <summary>Trimmed and lower-cased; a missing kind counts as points.</summary>
    public static string Normalize(string? scoreKind) =>
        string.IsNullOrWhiteSpace(scoreKind) ? Points : scoreKind.Trim().ToLowerInvariant();
}
