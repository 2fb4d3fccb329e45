/*
 * A strongly typed Guid id that prints as 32 hex digits without hyphens and parses from that form
 * or from any format Guid accepts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Serialization;

namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

/// <summary>
/// Identifies one input-capture session; same pattern as the session, match and recording ids.
/// </summary>
[DebuggerDisplay("{Value,nq}")]
[TypeConverter(typeof(InputSessionIdTypeConverter))]
[JsonConverter(typeof(InputSessionIdJsonConverter))]
public readonly record struct InputSessionId(Guid Value)
{
    public static InputSessionId New() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString("N", CultureInfo.InvariantCulture);

    /// <summary>
    /// The N format is tried first, then any Guid format. Null or unparsable input gives default,
    /// which wraps Guid.Empty, and returns false.
    /// </summary>
    public static bool TryParse(string? s, out InputSessionId id)
    {
        if (Guid.TryParseExact(s, "N", out var g) || Guid.TryParse(s, out g))
        {
            id = new(g); return true;
        }

        id = default; return false;
    }
}
