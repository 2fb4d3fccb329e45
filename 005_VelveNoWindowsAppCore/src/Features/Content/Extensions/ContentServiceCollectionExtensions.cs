using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Features.Content.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Content.Extensions;

public static class ContentServiceCollectionExtensions
{
    /// <summary>
    /// Registers the content provider feature with the dependency injection container.
    /// Configures options for the content provider and registers content fetchers.
    /// </summary>
    /// <param name="services">The service collection to add registrations to</param>
    /// <param name="configuration">The application configuration containing content provider settings</param>
    /// <returns>The updated service collection</returns>
    public static IServiceCollection AddContentFeature(this IServiceCollection services, IConfiguration configuration)
    {
        // Settings come from the "Content" configuration section.
        services.AddOptions<ContentProviderOptions>()
            .Bind(configuration.GetSection("Content"));

        // This runs after binding, so the override directory gets expanded whatever source
        // supplied it.
        services.PostConfigure<ContentProviderOptions>(options =>
        {
            options.OverrideDirectory = AppPaths.Expand(options.OverrideDirectory);
        });

        // TryAddEnumerable lets other fetchers sit alongside this one and skips the add if this
        // exact implementation is already registered.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentFetcher, EmbeddedContentFetcher>());

        // TryAdd keeps any validator or provider registered earlier, so callers can replace these
        // by registering theirs first.
        services.TryAddSingleton<IContentValidator<GameCatalog>, GameCatalogValidator>();
        services.TryAddSingleton<IContentValidator<DetectionPolicyJson>, PolicyValidator>();

        services.TryAddSingleton<ILanguagePackProvider, LanguagePackProvider>();

        return services;
    }
}
