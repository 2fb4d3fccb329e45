using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Http;

namespace VelveNo.WindowsApp.Core.Features.MatchDeletion;

public static class MatchDeletionServiceConfiguration
{
    /// <summary>The server match delete (bearer-authenticated, on DataSync:ApiBaseAddress) and the
    /// release of matches whose file the agent did not record, which the orphan sweep calls.</summary>
    public static IServiceCollection AddMatchDeletionFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddHttpClient<IMatchDeletionApiClient, MatchDeletionApiClient>(client =>
            {
                var baseAddress = configuration.GetValue<string>("DataSync:ApiBaseAddress");
                // The same fallback as the data sync options when the setting is absent.
                if (string.IsNullOrEmpty(baseAddress)) baseAddress = "https://api.scoreboard.example";
                client.BaseAddress = new Uri(baseAddress.EndsWith('/') ? baseAddress : baseAddress + "/");
                client.Timeout = TimeSpan.FromSeconds(30);
            })
            .AddHttpMessageHandler<BearerTokenHandler>();
        services.AddSingleton<IForeignRecordingRelease, ForeignRecordingRelease>();
        return services;
    }
}
