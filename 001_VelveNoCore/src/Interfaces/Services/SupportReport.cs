namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// A support report as accepted by the service. <see cref="Message" /> is required;
/// everything else is optional — the bug screen collects the environment, and site
/// feedback collects none of it.
///
/// <para><see cref="LogsGzip" /> is the service's own blackbox log tail, gzipped. It
/// is written to R2 before the row, like any other support attachment.</para>
/// </summary>
public sealed record SupportReportSubmission(
    string Type,
    string Message,
    string? AppVersion = null,
    string? Channel = null,
    string? OsBuild = null,
    string? Gpu = null,
    string? Game = null,
    string? InstallId = null,
    byte[]? LogsGzip = null);

/// <summary>Either the submitted report's reference, or why it was refused.</summary>
public sealed record SupportReportOutcome(string? Reference, string? Error)
{
    public static SupportReportOutcome Ok(string reference) => new(reference, null);

    /// <summary>
    /// Invalid leaves Reference null, so Created is false and Error holds the refusal reason.
    /// </summary>
    public static SupportReportOutcome Invalid(string error) => new(null, error);

    /// <summary>
    /// Created depends only on Reference, so Ok with a null reference would still report not
    /// created.
    /// </summary>
    public bool Created => Reference is not null;
}
