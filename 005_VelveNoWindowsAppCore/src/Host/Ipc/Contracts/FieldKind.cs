using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// The value type a setting carries. Replaces the C#-side inference the WPF used
/// to do over the open <c>CategorySettings.Values</c> bag.
/// </summary>
public enum FieldKind
{
    /// <summary>
    /// Zero is the proto default; renderers should treat it as unknown rather than as a string.
    /// </summary>
    [OriginalName("FIELD_KIND_UNSPECIFIED")]
    Unspecified = 0,
    [OriginalName("FIELD_KIND_STRING")]
    String = 1,
    [OriginalName("FIELD_KIND_NUMBER")]
    Number = 2,
    [OriginalName("FIELD_KIND_BOOLEAN")]
    Boolean = 3,
    [OriginalName("FIELD_KIND_OBJECT")]
    Object = 4,
    /// <summary>A string from a closed set — <see cref="SettingDescriptor.EnumValues"/> carries the set.</summary>
    [OriginalName("FIELD_KIND_ENUM")]
    Enum = 5,
    [OriginalName("FIELD_KIND_ARRAY")]
    Array = 6,
}
