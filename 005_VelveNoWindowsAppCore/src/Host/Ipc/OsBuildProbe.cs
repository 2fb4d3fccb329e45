using System;

namespace VelveNo.WindowsApp.Core.Host.Ipc;

/// <summary>
/// OS build odczyt do diagnostyki. Próba odczytu z rejestru
/// <c>HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\CurrentBuildNumber</c>,
/// fallback <c>Environment.OSVersion.Version.Build</c>.
///
/// Wymaga <c>Microsoft.Win32.Registry</c> (BCL, dostępne w net10.0-windows).
/// </summary>
internal static class OsBuildProbe
{
    internal static string GetOsBuild()
    {
        // Any exception from the registry read, such as denied access, is swallowed so the method
        // always returns a build string.
        try
        {
            // Odczyt CurrentBuildNumber z rejestru
            // HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion.
            var reg = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "CurrentBuildNumber",
                null);
            // Only a non-blank string value is used, trimmed; a missing key yields null and a
            // non-string value fails the type test, so both fall through to the runtime build.
            if (reg is string s && !string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }
        catch { /* brak / brak uprawnień ⇒ fallback niżej */ }

        // Fallback: Environment.OSVersion.Version.Build.
        return Environment.OSVersion.Version.Build.ToString();
    }
}
