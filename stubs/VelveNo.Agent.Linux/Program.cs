// Linux launcher of the agent (a stand-in host, not the product's own start): it builds the real program with
// VelveNo.WindowsService.Program.CreateHostBuilder(args) and then replaces only the Windows device registrations
// with the stand-ins of this folder (capture and its support check, OCR surface reader, GPU status, native and
// ffmpeg encoder probes, encoder, audio devices, game window). Everything else - the database, the gates, the
// licence check, the IPC listener - is the program's own. The stand-ins' settings are in the "StandIns" section (StandInOptions).
using Microsoft.Extensions.DependencyInjection.Extensions;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Host.Ipc;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.Agent.Linux;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await CreateHostBuilder(args).Build().RunAsync();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        VelveNo.WindowsService.Program.CreateHostBuilder(args)
            .ConfigureServices((context, services) =>
            {
                services.Configure<StandInOptions>(context.Configuration.GetSection(StandInOptions.Section));
                services.AddSingleton<ImageFolderFrames>();

                var graphics = new StandInGraphicsDevice();
                services.Replace(ServiceDescriptor.Singleton<ID3D11DeviceProvider>(graphics));
                services.Replace(ServiceDescriptor.Singleton<IGraphicsDeviceStatus>(graphics));
                services.Replace(ServiceDescriptor.Singleton<INativeEncoderProbe, NoNativeEncoderProbe>());
                services.Replace(ServiceDescriptor.Singleton<IEncoderFactory, X264EncoderFactory>());
                services.Replace(ServiceDescriptor.Singleton<ICaptureFrameSourceFactory, ImageFolderCaptureFactory>());
                services.Replace(ServiceDescriptor.Singleton<ISurfaceConverter, CpuSurfaceConverter>());
                services.Replace(ServiceDescriptor.Singleton<IAudioDeviceManager, ConfiguredAudioDeviceManager>());
                services.Replace(ServiceDescriptor.Singleton<IWindowMonitor, PidWindowMonitor>());
                services.Replace(ServiceDescriptor.Singleton<EncoderProbe, X264EncoderProbe>());
                services.AddSingleton<IWgcSupportProbe, ImageFolderCaptureSupport>();
            });
}
