/*
 * Gathers GPU, CPU, Windows, display and install facts into a MachineIdentity once when the host
 * starts, hands it to the field report sink and logs it. A failure in collection or reporting is
 * caught and logged, so startup continues. A GPU query failure on its own leaves only the GPU
 * fields null.
 */
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Gpu;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

/// <summary>
/// Attaches the machine identity to the field-diagnostics sink once at startup. Everything here is
/// already computed elsewhere (InstallIdStore, MachineFacts, the GPU device provider); this only
/// assembles and forwards it.
/// </summary>
public sealed class MachineIdentityReporter : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly IFieldReport _report;
    private readonly IConfiguration _configuration;
    private readonly ILogger<MachineIdentityReporter> _logger;

    public MachineIdentityReporter(
        IServiceProvider services,
        IFieldReport report,
        IConfiguration configuration,
        ILogger<MachineIdentityReporter> logger)
    {
        _services = services;
        _report = report;
        _configuration = configuration;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Any exception from collecting or setting the identity is logged as a warning rather
            // than rethrown, so host startup proceeds.
            var identity = Collect();
            _report.SetMachineIdentity(identity);
            _logger.LogInformation("[diagnostics] Machine identity: {@Identity}", identity);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[diagnostics] Could not collect the machine identity");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private MachineIdentity Collect()
    {
        var adapterName = (string?)null;
        var vendorId = (string?)null;
        var deviceId = (string?)null;
        var vramMB = (long?)null;
        var driver = (string?)null;
        try
        {
            // GPU facts come only from the concrete D3D11DeviceProvider; if the service is missing
            // or is another implementation, the GPU fields stay null.
            if (_services.GetService(typeof(ID3D11DeviceProvider)) is D3D11DeviceProvider gpu)
            {
                adapterName = gpu.AdapterName?.Trim();
                // IDs are formatted as 0x plus at least four uppercase hex digits, so 26 becomes
                // 0x001A.
                vendorId = $"0x{gpu.AdapterVendorId:X4}";
                deviceId = $"0x{gpu.AdapterDeviceId:X4}";
                vramMB = gpu.AdapterVramMB;
                driver = gpu.AdapterDriverVersion;
            }
        }
        catch (Exception ex)
        {
            // Logged at debug only, and the identity is still built from the other facts.
            _logger.LogDebug(ex, "[diagnostics] GPU facts unavailable");
        }

        // The environment variable's value is null when unset, and InstallIdStore.Resolve chooses
        // between it and the default path. Environment is null when the Sentry:Environment key is
        // absent from configuration.
        return new MachineIdentity(
            InstallId: InstallIdStore.Resolve(Environment.GetEnvironmentVariable("VELVENO_INSTALL_ID"), InstallIdStore.DefaultPath),
            GpuAdapter: adapterName,
            GpuVendorId: vendorId,
            GpuDeviceId: deviceId,
            GpuVramMb: vramMB,
            GpuDriverVersion: driver,
            Cpu: MachineFacts.CpuName(),
            WindowsBuild: MachineFacts.WindowsBuild(),
            Environment: _configuration["Sentry:Environment"],
            DisplayRefreshHz: MachineFacts.PrimaryDisplayRefreshHz(),
            GpuScheduling: GpuSchedulingPriority.Achieved,
            GpuHardwareScheduling: MachineFacts.GpuHardwareScheduling());
    }
}
