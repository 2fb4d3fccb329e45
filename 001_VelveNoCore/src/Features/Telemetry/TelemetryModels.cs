/*
 * Sets the limits and allow-lists for incoming telemetry, and the TelemetryEvent shape in which
 * each accepted event is kept.
 */
namespace VelveNo.Core.Features.Telemetry;

public static class TelemetryConstants {
    public const int MaxBatchSize = 50;
    /// <summary>
    /// 64 × 1024 = 65,536 bytes.
    /// </summary>
    public const int MaxPayloadBytes = 64 * 1024;
    public const int MaxEventNameLength = 100;
    public const string AccountInstallLinked = "account_install_linked";
    public const string CheckoutSuccessViewed = "checkout_success_viewed";
    /// <summary>
    /// Names are compared ordinally, so case must match exactly. The set holds the same 19 names
    /// that TelemetryPropertySchema has schemas for.
    /// </summary>
    public static readonly HashSet<string> AllowedEventNames = new(StringComparer.Ordinal) {
        "desktop_first_launch_observed", "onboarding_step_viewed",
        "onboarding_step_skipped", "onboarding_dismissed", "onboarding_completed",
        "preflight_result", "game_scan_completed", "launch_clicked",
        "first_match_captured", "surface_used", "meaningful_review",
        "analysis_requested", "past_due_shown", "offer_viewed", "offer_clicked",
        "offer_dismissed", "notification_requested", "notification_clicked",
        "notification_suppressed"
    };
    /// <summary>
    /// Every name here is also in AllowedEventNames.
    /// </summary>
    public static readonly HashSet<string> AccountObservationEventNames = new(StringComparer.Ordinal) {
        "desktop_first_launch_observed", "analysis_requested", "past_due_shown"
    };
    /// <summary>
    /// Keys are compared ignoring case, so "Email" or "ACCESS_TOKEN" match as well.
    /// </summary>
    public static readonly HashSet<string> DeniedPropertyKeys =
        new(StringComparer.OrdinalIgnoreCase) {
            "email", "gamertag", "token", "accessToken", "access_token",
            "refreshToken", "refresh_token", "password", "secret", "apiKey", "api_key"
        };
}

/// <summary>
/// PropertiesJson keeps the properties as a raw JSON string. ClientTimestampUtc is the sender's
/// clock, while ReceivedAtUtc is a separate time.
/// </summary>
public class TelemetryEvent {
    public long Id { get; set; }
    public Guid? EventId { get; set; }
    public int SchemaVersion { get; set; }
    public Guid? InstallId { get; set; }
    public Guid? SessionId { get; set; }
    public string? UserId { get; set; }
    public string? AppVersion { get; set; }
    public string EventName { get; set; } = null!;
    public string? PropertiesJson { get; set; }
    public DateTime ClientTimestampUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
}
