using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Content.Infrastructure;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.Tests.Detection;

/// <summary>The shipped content as the agent loads it: embedded resources, no overrides.</summary>
internal static class DetectionRig
{
    public static readonly IOptions<ContentProviderOptions> Content =
        Options.Create(new ContentProviderOptions { EnableOverrides = false, EnableHotReload = false });

    /// <summary>
    /// DetectionContext.FromEnvironment takes the UI culture as the locale and refuses an invariant one
    /// (a C/POSIX locale), so the tests read as an English desktop does.
    /// </summary>
    public static void EnglishUi() => System.Globalization.CultureInfo.CurrentUICulture =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    public static IContentFetcher[] Fetchers() => [new EmbeddedContentFetcher(NullLogger<EmbeddedContentFetcher>.Instance)];

    public static DetectionPolicyContentProvider Policies()
    {
        var validator = new PolicyValidator(NullLogger<PolicyValidator>.Instance);
        return new DetectionPolicyContentProvider(
            NullLogger<DetectionPolicyContentProvider>.Instance, Content, Options.Create(new DetectionPolicyOptions()),
            Fetchers(), validator, new PolicyCompiler(NullLogger<PolicyCompiler>.Instance, validator), validator,
            LanguagePackProvider.EmbeddedOnly());
    }

    public static GameCatalogProvider Catalogs() => new(
        NullLogger<GameCatalogProvider>.Instance, Content, Options.Create(new GameCatalogOptions()), Fetchers(),
        new GameCatalogValidator(NullLogger<GameCatalogValidator>.Instance), new SystemClock(),
        LanguagePackProvider.EmbeddedOnly());

    public static TransitionTableContentProvider Transitions() => new(
        NullLogger<TransitionTableContentProvider>.Instance, Content, Fetchers(), new TransitionTableValidator());
}

/// <summary>A clock the test moves forward, so trigger cooldowns can pass.</summary>
internal sealed class StepClock : IClock
{
    public DateTimeOffset UtcNow { get; set; } = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    public long MonotonicTimestamp100ns => UtcNow.Ticks;
    public TimeSpan ElapsedSinceStart => TimeSpan.FromTicks(UtcNow.Ticks);
}
