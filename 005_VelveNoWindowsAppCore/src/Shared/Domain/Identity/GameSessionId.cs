/*
 * Strongly typed GUID identifier for a game session, with parsing, ordering, Guid conversions, and
 * type and JSON converters for crossing string boundaries.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Serialization;

namespace VelveNo.WindowsApp.Core.Shared.Domain.Identity;

[DebuggerDisplay("{Value,nq}")]
[TypeConverter(typeof(GameSessionIdTypeConverter))]
[JsonConverter(typeof(GameSessionIdJsonConverter))]
public readonly record struct GameSessionId(Guid Value) : IComparable<GameSessionId>
{
    public static GameSessionId New() => new(Guid.NewGuid());
    public static GameSessionId Empty => new(Guid.Empty);
    /// <summary>
    /// Writes 32 hex digits without hyphens, the form TryParse tries first.
    /// </summary>
    public override string ToString() => Value.ToString("N", CultureInfo.InvariantCulture);

    public static bool TryParse(string? s, out GameSessionId id)
    {
        // Tries the compact N form first, then any format Guid.TryParse accepts, such as
        // hyphenated or braced. Null or empty input fails.
        if (Guid.TryParseExact(s, "N", out var g) || Guid.TryParse(s, out g))
        {
            id = new(g); return true;
        }

        id = default; return false;
    }

    public static GameSessionId Parse(string s) => TryParse(s, out var id) ? id : throw new FormatException($"Invalid GameSessionId: '{s}'");

    /// <summary>
    /// Unwrapping to Guid is implicit, but a raw Guid needs an explicit cast to become this id.
    /// </summary>
    public static implicit operator Guid(GameSessionId id) => id.Value;
    public static explicit operator GameSessionId(Guid g) => new(g);

    public int CompareTo(GameSessionId other) => Value.CompareTo(other.Value);
}
