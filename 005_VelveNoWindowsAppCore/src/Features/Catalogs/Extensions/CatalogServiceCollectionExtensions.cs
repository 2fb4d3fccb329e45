/*
 * Registers the catalog feature: it adds the content feature first, binds catalog options from the
 * "Catalogs" section, and registers the catalog provider and metadata normalizer as singletons.
 * Because options are validated at start, a bad section stops startup instead of failing on first
 * use.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Content.Extensions;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Extensions;

public static class CatalogServiceCollectionExtensions
{
    public static IServiceCollection AddCatalogFeature(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddContentFeature(configuration);

        services.AddOptions<GameCatalogOptions>()
            .Bind(configuration.GetSection("Catalogs"))
            .ValidateDataAnnotations()
            .Validate(options =>
            {
                // Rejects an inverted range, such as Min 3 with Max 2, while equal bounds pass.
                // MinFuzzyScore must lie in 0 to 1 inclusive.
                if (options.MinSchemaVersion > options.MaxSchemaVersion) return false;
                if (options.MinFuzzyScore < 0 || options.MinFuzzyScore > 1) return false;
                return true;
            }, "Invalid catalog configuration")
            .ValidateOnStart();

        services.AddSingleton<GameCatalogProvider>();
        // Resolves the interface to the same singleton instance, so no second provider is built.
        services.AddSingleton<ICatalogProvider>(sp => sp.GetRequiredService<GameCatalogProvider>());

        services.AddSingleton<IGameMetadataNormalizer, GameMetadataNormalizer>();

        return services;
    }
}
