using System.Runtime.InteropServices;
using VelveNo.WindowsApp.Core.Host.Ipc;

namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

/// <summary>
/// What the field report knows about the machine: install, GPU, CPU, OS and display. Unknown facts
/// are null.
/// </summary>
public sealed record MachineIdentity(
    string InstallId,
    string? GpuAdapter,
    string? GpuVendorId,
    string? GpuDeviceId,
    long? GpuVramMb,
    string? GpuDriverVersion,
    string? Cpu,
    string? WindowsBuild,
    string? Environment,
    int? DisplayRefreshHz,
    string? GpuScheduling,
    bool? GpuHardwareScheduling);

/// <summary>
/// The install id: one random id per installation, kept in a file under the data folder. An id
/// handed over by the launching app (<c>VELVENO_INSTALL_ID</c>) wins.
/// </summary>
public static class InstallIdStore
{
    public static string DefaultPath => AppPaths.Combine("install-id");

    public static string Resolve(string? fromEnvironment, string path)
    {
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment.Trim();

        try
        {
            if (File.Exists(path))
            {
                var stored = File.ReadAllText(path).Trim();
                if (stored.Length > 0) return stored;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        var id = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not kept: the next start makes another id.
        }

        return id;
    }
}

/// <summary>
/// The GPU scheduling priority class this process obtained, when something raised it; null when
/// it was never raised.
/// </summary>
public static class GpuSchedulingPriority
{
    public static string? Achieved { get; internal set; }
}

/// <summary>
/// Machine facts read from the registry and user32. Each returns null where the fact can't be read
/// (no access, or not on Windows).
/// </summary>
public static class MachineFacts
{
    public static string? CpuName() =>
        ReadRegistryString(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim();

    public static string? WindowsBuild() => OsBuildProbe.GetOsBuild();

    /// <summary>The refresh rate of the primary display's current mode.</summary>
    public static int? PrimaryDisplayRefreshHz()
    {
        try
        {
            var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            if (EnumDisplaySettings(null, EnumCurrentSettings, ref mode) && mode.dmDisplayFrequency > 1)
                return mode.dmDisplayFrequency;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        return null;
    }

    /// <summary>Hardware-accelerated GPU scheduling (HwSchMode 2 = on, 1 = off).</summary>
    public static bool? GpuHardwareScheduling()
    {
        try
        {
            return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", null) switch
            {
                int mode => mode == 2,
                _ => null,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadRegistryString(string key, string name)
    {
        try
        {
            return Microsoft.Win32.Registry.GetValue(key, name, null) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private const int EnumCurrentSettings = -1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
