using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Present/absent/disabled from MMDeviceEnumerator. Defaulting to
/// "present" whenever the store is empty is how a machine with no headset
/// launched a game with a silently dead mic.
/// </summary>
public enum DeviceState
{
    /// <summary>
    /// Unspecified is the proto default and must not be read as present.
    /// </summary>
    [OriginalName("DEVICE_STATE_UNSPECIFIED")]
    Unspecified = 0,
    /// <summary>In the DEVICE_STATE_ACTIVE bucket.</summary>
    [OriginalName("DEVICE_STATE_ACTIVE")]
    Active = 1,
    /// <summary>Known to Windows, disabled by the user or policy.</summary>
    [OriginalName("DEVICE_STATE_DISABLED")]
    Disabled = 2,
    /// <summary>Unplugged but remembered (DEVICE_STATE_UNPLUGGED).</summary>
    [OriginalName("DEVICE_STATE_NOT_PRESENT")]
    NotPresent = 3,
    /// <summary>Was present at session start and is not now — the disconnect signal.</summary>
    [OriginalName("DEVICE_STATE_UNPLUGGED")]
    Unplugged = 4,
}
