namespace VelveNo.Core.Configuration;

/// <summary>
/// Decides whether an account may start a paid checkout from a country that is under
/// sanctions, and abstracts where that list comes from so it can change without a release.
///
/// The embargoed set is always blocked; <c>Checkout:BlockedCountries</c> adds to it.
/// </summary>
public interface ICheckoutCountryPolicy
{
    /// <summary>Countries currently blocked.</summary>
    IReadOnlyCollection<string> BlockedCountries { get; }

    /// <summary>
    /// Callers are expected to pass a two-letter country code; the comparison trims the input and
    /// ignores its case.
    /// </summary>
    bool IsBlocked(string countryCode);
}

public sealed class CheckoutCountryPolicy : ICheckoutCountryPolicy
{
    public const string ConfigurationKey = "Checkout:BlockedCountries";

    /// <summary>
    /// The standing embargoed set, applied in every configuration.
    /// </summary>
    public static readonly IReadOnlyList<string> Embargoed = new[] { "CU", "IR", "KP", "SY" };

    // Nothing configured beyond the embargoed set.
    public static CheckoutCountryPolicy Default { get; } = new(Array.Empty<string>());

    /// <summary>
    /// Entries are held upper-cased and trimmed, which is what lets the ordinal comparer act as a
    /// case-insensitive match.
    /// </summary>
    private readonly HashSet<string> _blocked;

    public CheckoutCountryPolicy(IEnumerable<string> configuredCountries)
    {
        // Merged rather than either/or, so an explicit empty config still gets
        // the embargoed baseline rather than disabling the gate.
        _blocked = new HashSet<string>(Embargoed, StringComparer.Ordinal);
        // A null list is treated as empty, leaving only the embargoed set.
        foreach (var country in configuredCountries ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(country))
                continue;
            // Normalised the same way IsBlocked normalises its input, so " cu" and "CU" match.
            _blocked.Add(country.Trim().ToUpperInvariant());
        }
    }

    public IReadOnlyCollection<string> BlockedCountries => _blocked;

    /// <summary>
    /// Blank or null input is never blocked; a caller that needs a country must reject it before
    /// this call.
    /// </summary>
    public bool IsBlocked(string countryCode)
        => !string.IsNullOrWhiteSpace(countryCode)
           && _blocked.Contains(countryCode.Trim().ToUpperInvariant());
}
