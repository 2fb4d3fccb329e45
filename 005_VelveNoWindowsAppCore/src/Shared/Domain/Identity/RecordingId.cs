/*
 * Identifies a recording by a GUID, and converts to and from strings through the compact N format,
 * a parser with fallback, type and JSON converters, and Guid casts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Serialization;

namespace VelveNo.WindowsApp.Core.Shared.Domain.Identity;

[DebuggerDisplay("{Value,nq}")]
[TypeConverter(typeof(RecordingIdTypeConverter))]
[JsonConverter(typeof(RecordingIdJsonConverter))]
public readonly record struct RecordingId(Guid Value) : IComparable<RecordingId>
{
    public static RecordingId New() => new(Guid.NewGuid());
    public static RecordingId Empty => new(Guid.Empty);
    /// <summary>
    /// The N format gives 32 hex digits with no separators, which TryParse reads back directly.
    /// </summary>
    public override string ToString() => Value.ToString("N", CultureInfo.InvariantCulture);

    public static bool TryParse(string? s, out RecordingId id)
    {
        // If the N form doesn't match, the call falls back to Guid.TryParse's other layouts, so
        // ids written with hyphens still parse.
        if (Guid.TryParseExact(s, "N", out var g) || Guid.TryParse(s, out g))
        {
            id = new(g); return true;
        }

        id = default; return false;
    }

    public static RecordingId Parse(string s) => TryParse(s, out var id) ? id : throw new FormatException($"Invalid RecordingId: '{s}'");

    public static implicit operator Guid(RecordingId id) => id.Value;
    public static explicit operator RecordingId(Guid g) => new(g);

    /// <summary>
    /// Ordering follows Guid.CompareTo on the wrapped value, so it doesn't match creation order.
    /// </summary>
    public int CompareTo(RecordingId other) => Value.CompareTo(other.Value);
}
