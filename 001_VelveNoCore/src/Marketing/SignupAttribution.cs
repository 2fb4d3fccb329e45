namespace VelveNo.Core.Marketing;

/// <summary>
/// Where a signup came from, captured once at account creation and carried on the
/// account — the attribution question "which promo or campaign produced signups?" needs
/// answering at the row, because a maintenance message or a plugin popup arrives in any
/// session and so can't say how the account began.
///
/// This is a value, not a service, because it has two construction paths that reference
/// projects which can't see each other: the interactive signup route (the website — the
/// only place a live request carries UTMs) and sample data (seeding links fictional
/// accounts to fictional promos). Both produce the same value by passing it along, so
/// "one account's attribution" needs one shape for that to be true, and that shape had to
/// live here: sample data sits in VelveNo.Core and cannot reach VelveNo.Core.Discord, where
/// a shared type would otherwise belong.
///
/// Capped where attribution is taken, not where it's stored, because the caps exist for
/// the column. Nothing in the domain layer may be able to create a value the database
/// then refuses.
/// </summary>
public sealed record SignupAttribution(string? PageUrl, string? UtmSource, string? UtmMedium, string? UtmCampaign)
{
    /// <summary>
    /// Lengths mirror the VelveNo.Account.Users columns they are stored in. Changing either
    /// side without the other truncates at the storage boundary — silently, for the one
    /// system that exists to preserve campaign names.
    /// </summary>
    public const int PageUrlMaxLength = 500;

    // utm_campaign carries full campaign names plus IDs; 100 has held with room to spare.
    public const int UtmMaxLength = 100;

    /// <summary>No attribution — the honest answer for direct (non-advertising) signups.</summary>
    public static readonly SignupAttribution None = new((string?)null, null, null, null);

    /// <summary>
    /// Reads attribution off the URL the signup page was loaded at — the <c>?ref=</c>
    /// marker plus any <c>utm_*</c> the visitor arrived with.
    ///
    /// Lenient by design, unlike the strict VelveNo.Policies.SignupReferralLink validator
    /// that gates the ref= marker into the Stripe funnel: that validator treats ANY unknown
    /// query parameter as a failure (right for payment-funnel integrity), which would
    /// reject every UTM-tagged landing — exactly the traffic this exists to count. So this
    /// reads only what it recognizes and ignores the rest, and never throws: attribution
    /// is bookkeeping, and a malformed URL cannot justify breaking a signup.
    /// </summary>
    public static SignupAttribution FromPageUrl(string? pageUrl)
    {
        // Anything that isn't an absolute http or https URL yields None rather than throwing, so a
        // bad address never blocks the signup.
        if (string.IsNullOrWhiteSpace(pageUrl)
            || !Uri.TryCreate(pageUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return None;
        }

        string? source = null, medium = null, campaign = null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            // A pair with no "=", or with an empty key ("=x"), is skipped.
            if (equals <= 0) continue;

            var key = Decode(pair[..equals]);
            // Values are capped before storage, and the cap applies after decoding and trimming. A
            // value that is blank after trimming is ignored rather than kept as an empty string.
            var value = Cap(Decode(pair[(equals + 1)..]).Trim(), UtmMaxLength);
            if (value.Length == 0) continue;

            // Keys are matched case-insensitively. When a parameter repeats, the first non-empty
            // value wins, so "?utm_source=a&utm_source=b" keeps "a".
            switch (key.ToLowerInvariant())
            {
                case "utm_source" when source is null: source = value; break;
                case "utm_medium" when medium is null: medium = value; break;
                case "utm_campaign" when campaign is null: campaign = value; break;
            }
        }

        // The landing page keeps its query string and drops only any fragment.
        var page = Cap(uri.GetLeftPart(UriPartial.Query), PageUrlMaxLength);
        return new SignupAttribution(page, source, medium, campaign);
    }

    private static string Decode(string s)
    {
        // "+" is treated as a space, as in form encoding, before percent-decoding. If decoding
        // fails, the raw text is kept so the method still never throws.
        try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
        catch (UriFormatException) { return s; }
    }

    /// <summary>
    /// Cuts by UTF-16 length, so a cap of 100 keeps the first 100 chars even when that splits a
    /// surrogate pair.
    /// </summary>
    private static string Cap(string s, int max) => s.Length <= max ? s : s[..max];
}
