/*
 * GUID-backed match identifier with the same parse, format, compare and conversion members as the
 * other id types, plus its own type and JSON converters.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Serialization;

namespace VelveNo.WindowsApp.Core.Shared.Domain.Identity;

[DebuggerDisplay("{Value,nq}")]
[TypeConverter(typeof(MatchIdTypeConverter))]
[JsonConverter(typeof(MatchIdJsonConverter))]
public readonly record struct MatchId(Guid Value) : IComparable<MatchId>
{
    public static MatchId New() => new(Guid.NewGuid());
    public static MatchId Empty => new(Guid.Empty);
    public override string ToString() => Value.ToString("N", CultureInfo.InvariantCulture);

    public static bool TryParse(string? s, out MatchId id)
    {
        // The N form comes first, with Guid.TryParse as the fallback for other layouts. On
        // failure, id becomes default, whose Value is Guid.Empty.
        if (Guid.TryParseExact(s, "N", out var g) || Guid.TryParse(s, out g))
        {
            id = new(g); return true;
        }

        id = default; return false;
    }

    /// <summary>
    /// Throws FormatException instead of returning false, and puts the rejected text in the
    /// message.
    /// </summary>
    public static MatchId Parse(string s) => TryParse(s, out var id) ? id : throw new FormatException($"Invalid MatchId: '{s}'");

    public static implicit operator Guid(MatchId id) => id.Value;
    public static explicit operator MatchId(Guid g) => new(g);

    public int CompareTo(MatchId other) => Value.CompareTo(other.Value);
}
