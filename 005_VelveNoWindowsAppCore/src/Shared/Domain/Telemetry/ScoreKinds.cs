namespace VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

/// <summary>
/// The score kinds a mode counts in, as the catalogs name them. Comparisons use the normalized,
/// lower-case form.
/// </summary>
public static class ScoreKinds
{
    public const string Points = "points";
    public const string Rounds = "rounds";
    public const string Kills = "kills";
    public const string Time = "time";

    /// <summary>Trimmed and lower-cased; a missing kind counts as points.</summary>
    public static string Normalize(string? scoreKind) =>
        string.IsNullOrWhiteSpace(scoreKind) ? Points : scoreKind.Trim().ToLowerInvariant();
}
