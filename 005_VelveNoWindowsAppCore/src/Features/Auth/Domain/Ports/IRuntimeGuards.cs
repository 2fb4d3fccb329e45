namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// Policy-driven runtime guard. <see cref="OnlineRequired"/> reads the
/// capability's RuntimePolicy (e.g. mGba OnlineOnly, OCR SessionBoundary)
/// through the active overlay stack — innermost layer on top of the bundled
/// default, with an in-memory base. Policy absence or an unknown policy
/// value fails closed (treated as online-required).
/// </summary>
public interface IRuntimeGuards
{
    /// <summary>True when the feature must not run without a linked online identity; fails closed on unknown policy.</summary>
    /// <param name="feature">Capability name to consult in the manifest policy.</param>
    bool OnlineRequired(string feature);

    /// <summary>True when the feature may execute right now in the current identity state.</summary>
    /// <param name="feature">Capability name to check.</param>
    bool CanExecute(string feature);

    /// <summary>
    /// Features whose policy requires a linked online identity.
    /// </summary>
    IReadOnlySet<string> OnlineOnlyFeatures { get; }
}
