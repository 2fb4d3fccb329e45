using VelveNo.WindowsApp.Core.Host;
using VelveNo.WindowsApp.Core.Host.Ipc;
using VelveNo.WindowsApp.Core.Host.Startup;

namespace VelveNo.WindowsService
{
    /// <summary>
    /// The agent's start: the generic host with the agent's services, the database migration as the
    /// first startup participant, and the loopback gRPC listener.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            await CreateHostBuilder(args).Build().RunAsync();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                // A service starts in System32; settings and data files sit beside the program.
                .UseContentRoot(AppContext.BaseDirectory)
                .UseWindowsService()
                .ConfigureServices((context, services) =>
                {
                    services.AddVelveNoServices(context.Configuration, context.HostingEnvironment);
                    services.AddSingleton<IStartupParticipant, DatabaseMigrationWorker>();
                })
                .UseVelvenoGrpcKestrel();
    }
}
