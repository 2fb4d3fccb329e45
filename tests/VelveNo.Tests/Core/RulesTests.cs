/*
 * Checks standalone rule helpers: plan prices and upgrades, subscription state, blocked checkout
 * countries and quota periods; user-name moderation, identity and privacy helpers; storage keys,
 * telemetry property schemas, sign-up attribution and share audio. Each test calls static helpers
 * or small objects directly, with no host or database. The last test writes a fixed run of calls
 * to a StringWriter and compares the whole text at once.
 */
using System.Text.Json;
using VelveNo.Core.Configuration;
using VelveNo.Core.Diagnostics;
using VelveNo.Core.Domain.Media;
using VelveNo.Core.Exceptions;
using VelveNo.Core.Features.Analysis.Services;
using VelveNo.Core.Features.Auth;
using VelveNo.Core.Features.Coaching.Compute;
using VelveNo.Core.Features.Shares;
using VelveNo.Core.Features.Telemetry;
using VelveNo.Core.Marketing;
using VelveNo.Core.Moderation;
using VelveNo.Models.Generated;

namespace VelveNo.Tests.Core;

// Jobs L4 (billing), L5 (identity, privacy, moderation), L6 (storage keys, telemetry, marketing, shares).
public class RulesTests
{
    [Fact]
    public void Billing_prices_plans_and_reads_subscription_state()
    {
        Assert.Equal(9.99m, SubscriptionPlans.GetPrice("Pro"));
        Assert.True(SubscriptionPlans.IsUpgrade("Pro", "Elite"));
        Assert.False(SubscriptionPlans.IsUpgrade(null, "bogus"));
        // IsLiveInStripe accepts upper-case PAST_DUE, while IsActive treats a past_due
        // subscription as inactive.
        Assert.True(SubscriptionStatusRules.IsLiveInStripe("PAST_DUE"));
        Assert.False(SubscriptionStatusRules.IsActive(new Subscription { Status = "past_due" }));
        // Country codes match after trimming and ignoring case, and the default policy already
        // blocks ir.
        Assert.True(new CheckoutCountryPolicy([" ru "]).IsBlocked("RU"));
        Assert.True(CheckoutCountryPolicy.Default.IsBlocked("ir"));

        var now = new DateTime(2025, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        // With no subscription both ends of the period are now; a Pro subscription whose period
        // ended 30 days ago throws instead of giving a past window.
        Assert.Equal(new AnalysisQuotaPeriod(now, now), AnalysisQuotaPeriod.Resolve(null, now));
        Assert.Throws<InvalidOperationException>(() => AnalysisQuotaPeriod.Resolve(
            new Subscription { PlanId = "Pro", CurrentPeriodStart = now.AddDays(-60), CurrentPeriodEnd = now.AddDays(-30) }, now));
    }

    /// <summary>
    /// Each name yields exactly one reason: a single letter after trimming is too short, full-width
    /// letters must still reach the denylist, and names containing staff or the product name count
    /// as impersonation.
    /// </summary>
    [Theory]
    [InlineData("Majestic Rock", UserNameRejectionReason.None)]
    [InlineData(" a ", UserNameRejectionReason.TooShort)]
    [InlineData("-bob", UserNameRejectionReason.LeadingOrTrailingPunctuation)]
    [InlineData("bo--b", UserNameRejectionReason.RepeatedPunctuation)]
    [InlineData("staff14", UserNameRejectionReason.ReservedOrImpersonation)]
    [InlineData("TheVelveNoGuy", UserNameRejectionReason.ReservedOrImpersonation)]
    [InlineData("ｓｈｉｔlord", UserNameRejectionReason.Denylisted)]
    [InlineData("bob<3", UserNameRejectionReason.InvalidCharacters)]
    public void User_names_get_one_rejection_reason(string name, UserNameRejectionReason expected)
    {
        var result = UserNameModerationRules.Evaluate(name);
        // IsValid must be true exactly when the reason is None.
        Assert.Equal((expected == UserNameRejectionReason.None, expected), (result.IsValid, result.Reason));
    }

    [Fact]
    public void Identity_and_privacy_rules()
    {
        // A reserved name is a conflict, while a change made too soon is not.
        Assert.True(new UserNameChangeRejectedException(UserNameChangeRejection.Reserved, "held").IsConflict);
        Assert.False(new UserNameChangeRejectedException(UserNameChangeRejection.TooSoon, "wait").IsConflict);
        // Invalid refuses None, so every invalid result carries a real reason.
        Assert.Throws<ArgumentException>(() => UserNameValidationResult.Invalid(UserNameRejectionReason.None));
        // Email masking keeps only the domain; user-name masking trims first and keeps the first
        // letter.
        Assert.Equal(("***@mail.com", "b***"), (PiiMask.MaskEmail("bob@mail.com"), PiiMask.MaskUserName(" bob")));
        Assert.False(AccountPasswordRules.IsAcceptable("short"));
        var now = DateTimeOffset.FromUnixTimeSeconds(1_000_000);
        // A sign-in 299 seconds ago is recent and one 301 seconds ago is not.
        Assert.True(RecentSignIn.IsRecent(1_000_000 - 299L, now));
        Assert.False(RecentSignIn.IsRecent(1_000_000 - 301L, now));
    }

    [Fact]
    public void Storage_keys_telemetry_attribution_and_share_audio()
    {
        var guid = Guid.NewGuid();
        // The key lower-cases the file kind and writes the guid as 32 hex digits without hyphens.
        Assert.Equal($"matches/7/{guid:N}/raw.mp4", MediaObjectKeys.ForMatchFile(7, guid, "RAW"));
        Assert.True(TelemetryPropertySchema.IsValid("surface_used", JsonDocument.Parse("""{"surface":"stats"}""").RootElement));
        Assert.False(TelemetryPropertySchema.IsValid("surface_used", JsonDocument.Parse("""{"surface":"elsewhere"}""").RootElement));
        Assert.False(TelemetryPropertySchema.IsValid("not_an_event", null));
        // Only the first utm_source is kept, and a non-http scheme gives the shared None instance.
        Assert.Equal("a", SignupAttribution.FromPageUrl("https://velveno.test/?utm_source=a&utm_source=b").UtmSource);
        Assert.Same(SignupAttribution.None, SignupAttribution.FromPageUrl("ftp://velveno.test/"));
        Assert.True(ShareRenderAudioPolicy.IncludeAudio("""{"gameAudioCaptureMode":"Process"}"""));
        // Malformed settings JSON turns audio off instead of throwing.
        Assert.False(ShareRenderAudioPolicy.IncludeAudio("{not json"));
    }

    // The library example in README: these calls print these lines.
    [Fact]
    public void Readme_example_prints_what_the_readme_shows()
    {
        // Every WriteLine ends with a newline, so the expected text ends with an empty line, and
        // ReplaceLineEndings keeps the comparison valid under either line-ending convention.
        var output = new StringWriter();
        output.WriteLine(SubscriptionPlans.IsUpgrade("Pro", "Elite"));
        output.WriteLine(CatalogMapNames.DisplayName("cod-bo7", "raid"));
        output.WriteLine(CatalogHardpointHills.RotationLabel("Hill 7", 5));
        output.WriteLine(UserNameModerationRules.Evaluate("staff14").Reason);
        output.WriteLine(PrivateMatchClasses.ClassifyUnanalysed("private_match", "CDL", 0, "victory"));
        output.WriteLine(MediaObjectKeys.ForMatchFile(7, Guid.Empty, "raw"));

        Assert.Equal("""
            True
            Raid
            P2
            ReservedOrImpersonation
            competitive
            matches/7/00000000000000000000000000000000/raw.mp4

            """.ReplaceLineEndings(), output.ToString());
    }
}
