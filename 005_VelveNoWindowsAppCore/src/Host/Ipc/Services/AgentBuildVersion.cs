/*
 * Reports the assembly version as major.minor.build text, or "0.0.0" when there is none; a
 * two-part version such as 1.2 has Build -1, which Math.Max turns into "1.2.0".
 */
namespace VelveNo.WindowsApp.Core.Host.Ipc.Services
{
    public static class AgentBuildVersion
    {
        internal static string Format(Version? version)
        {
            return version is null
                ? "0.0.0"
                : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }

        public static string Current { get; } =
            Format(typeof(AgentBuildVersion).Assembly.GetName().Version);
    }
}
