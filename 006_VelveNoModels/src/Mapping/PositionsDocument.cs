/*
 * Models position events, rounds, spots and facing readings and reads them leniently, so a
 * malformed nested object, list or compact array entry becomes null instead of failing the whole
 * deserialization. Dots and dot bearings are stored as positional arrays rather than objects,
 * handled by dedicated converters that write the same layout back. Raw values are kept as read;
 * the Known properties give the checked view, each returning the value only when every required
 * part is present and in range, otherwise null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Mapping;

public sealed class PositionsEvent
{
    public int? TMs { get; set; }
    public string? Kind { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public int? FixDtMs { get; set; }
    public bool? Approximate { get; set; }

    /// <summary>
    /// A spot that is not a JSON object, or that fails to deserialize, leaves Spot null while the
    /// rest of the event still loads.
    /// </summary>
    [JsonConverter(typeof(LenientObjectConverter<PositionsSpot>))]
    public PositionsSpot? Spot { get; set; }

    [JsonConverter(typeof(LenientObjectConverter<PositionsFacing>))]
    public PositionsFacing? Facing { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Returns Facing only when heading, spread, sample count and start offset are all set and
    /// valid: heading finite in [0, 360.5), spread in [0, 180], at least one sample, and FromMs
    /// between one window before the event and zero. For example FromMs -1200 with WindowMs 1000
    /// gives null, while heading 360.2 is accepted.
    /// </summary>
    [JsonIgnore]
    public PositionsFacing? KnownFacing
    {
        get
        {
            if (Facing?.HeadingDeg is not { } h || Facing.SpreadDeg is not { } s ||
                Facing.Samples is not { } n || Facing.FromMs is not { } f)
            {
                return null;
            }

            return double.IsFinite(h) && h is >= 0 and < 360.5
                   && double.IsFinite(s) && s is >= 0 and <= 180
                   && n >= 1
                   && f <= 0 && f >= -PositionsFacing.WindowMs
                ? Facing
                : null;
        }
    }

    /// <summary>
    /// Requires a kind from the known spot kinds and a name that is non-blank, within the maximum
    /// length and free of control characters; any miss returns null rather than a partial spot.
    /// </summary>
    [JsonIgnore]
    public PositionsSpot? KnownSpot =>
        Spot is { Kind: var ck, Name: var cs }
        && ck is not null
        && cs is not null
        && MatchPositionsDocument.SpotKinds.All.Contains(ck)
        && !string.IsNullOrWhiteSpace(cs)
        && cs.Length <= MatchPositionsDocument.MaxSpotNameLength
        && !cs.Any(char.IsControl)
            ? Spot
            : null;
}

public sealed class PositionsFacing
{
    /// <summary>
    /// Facing samples may start at most this many milliseconds before the event, the lower bound
    /// KnownFacing applies to FromMs.
    /// </summary>
    public const int WindowMs = 1000;

    public double? HeadingDeg { get; set; }
    public double? SpreadDeg { get; set; }
    public int? Samples { get; set; }
    public int? FromMs { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class PositionsRound
{
    /// <summary>
    /// Matched ordinally, so a side of "Attack" is kept in Side but gives a null KnownSide.
    /// </summary>
    public static readonly IReadOnlySet<string> Sides = new HashSet<string>(StringComparer.Ordinal)
    {
        "attack",
        "defense",
    };

    public int? N { get; set; }
    public int? StartMs { get; set; }
    public int? EndMs { get; set; }

    [JsonConverter(typeof(LenientStringConverter))]
    public string? Side { get; set; }

    [JsonConverter(typeof(LenientStringConverter))]
    public string? SideSource { get; set; }

    public bool? Planted { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public string? KnownSide => Side is not null && Sides.Contains(Side) ? Side : null;
}

/// <summary>
/// Reads each element through LenientObjectConverter, so one bad element does not lose the list; a
/// non-array value is skipped and the whole list reads as null.
/// </summary>
public sealed class LenientListConverter<T> : JsonConverter<List<T>>
    where T : class
{
    private static readonly LenientObjectConverter<T> Element = new();

    public override List<T>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            reader.Skip();
            return null;
        }

        var items = new List<T>();
        // Each element read leaves the reader on that element's last token, so the next Read moves
        // on to the following element or the closing bracket. Non-object elements stay as null
        // entries: [{...}, 5] gives a two-item list whose second item is null.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            items.Add(Element.Read(ref reader, typeof(T), options)!);
        return items;
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<T> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var item in value)
        {
            // Null entries are written as JSON null, keeping the positions of the other items.
            if (item is null) writer.WriteNullValue();
            else JsonSerializer.Serialize(writer, item, options);
        }

        writer.WriteEndArray();
    }
}

public sealed class PositionsDot
{
    public int? TMs { get; init; }
    public string? Kind { get; init; }
    public int? X { get; init; }
    public int? Y { get; init; }
}

public sealed class LenientDotListConverter : JsonConverter<List<PositionsDot>>
{
    public override List<PositionsDot>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing the whole value first consumes it whatever its kind, so the reader ends past it
        // even when a non-array makes the result null.
        using var doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

        var list = new List<PositionsDot>(doc.RootElement.GetArrayLength());
        foreach (var el in doc.RootElement.EnumerateArray())
            list.Add(ReadDot(el)!);
        return list;
    }

    private static PositionsDot? ReadDot(JsonElement element)
    {
        // An entry is kept only with exactly four slots: a whole-number time, a string kind and
        // whole-number coordinates. [1200, "kill", 10, 20] becomes a dot, while [1200, "kill",
        // 10.5, 20] or a three-slot array becomes a null entry.
        if (element.ValueKind != JsonValueKind.Array ||
            element.GetArrayLength() != 4)
        {
            return null;
        }

        var ts = element[0];
        var kind = element[1];
        var x = element[2];
        var y = element[3];

        return ts.ValueKind == JsonValueKind.Number && ts.TryGetInt32(out var tMs)
               && kind.ValueKind == JsonValueKind.String
               && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var xi)
               && y.ValueKind == JsonValueKind.Number && y.TryGetInt32(out var yi)
            ? new PositionsDot { TMs = tMs, Kind = kind.GetString(), X = xi, Y = yi }
            : null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<PositionsDot> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var dot in value)
        {
            if (dot is null)
            {
                writer.WriteNullValue();
                continue;
            }

            // Unset fields are written as JSON null to keep all four slots in place; reading such
            // an array back yields a null entry, since every slot must be typed.
            writer.WriteStartArray();
            WriteNumberOrNull(writer, dot.TMs);
            if (dot.Kind is null) writer.WriteNullValue(); else writer.WriteStringValue(dot.Kind);
            WriteNumberOrNull(writer, dot.X);
            WriteNumberOrNull(writer, dot.Y);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
    }

    private static void WriteNumberOrNull(Utf8JsonWriter writer, int? value)
    {
        if (value is { } v) writer.WriteNumberValue(v);
        else writer.WriteNullValue();
    }
}

public sealed class PositionsDotBearing
{
    public int? TMs { get; init; }
    public string? Kind { get; init; }
    public double? BearingDeg { get; init; }

    /// <summary>
    /// Bearing is kept only when finite and in [0, 360.5): 359.9 and 360.4 pass, while -1 and 361
    /// give null.
    /// </summary>
    [JsonIgnore]
    public double? KnownBearingDeg =>
        BearingDeg is { } b && double.IsFinite(b) && b is >= 0 and < 360.5 ? b : null;
}

public sealed class LenientDotBearingListConverter : JsonConverter<List<PositionsDotBearing>>
{
    public override List<PositionsDotBearing>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

        var list = new List<PositionsDotBearing>(doc.RootElement.GetArrayLength());
        foreach (var el in doc.RootElement.EnumerateArray())
            list.Add(ReadBearing(el)!);
        return list;
    }

    private static PositionsDotBearing? ReadBearing(JsonElement element)
    {
        // Same rules as ReadDot but with three slots, and the bearing may be any number that fits
        // a double, left unchecked for range until KnownBearingDeg.
        if (element.ValueKind != JsonValueKind.Array ||
            element.GetArrayLength() != 3)
        {
            return null;
        }

        var ts = element[0];
        var kind = element[1];
        var bearing = element[2];

        return ts.ValueKind == JsonValueKind.Number && ts.TryGetInt32(out var tMs)
               && kind.ValueKind == JsonValueKind.String
               && bearing.ValueKind == JsonValueKind.Number && bearing.TryGetDouble(out var deg)
            ? new PositionsDotBearing { TMs = tMs, Kind = kind.GetString(), BearingDeg = deg }
            : null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        List<PositionsDotBearing> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var dot in value)
        {
            if (dot is null)
            {
                writer.WriteNullValue();
                continue;
            }

            writer.WriteStartArray();
            if (dot.TMs is { } t) writer.WriteNumberValue(t);
            else writer.WriteNullValue();
            if (dot.Kind is null) writer.WriteNullValue(); else writer.WriteStringValue(dot.Kind);
            if (dot.BearingDeg is { } d) writer.WriteNumberValue(d);
            else writer.WriteNullValue();
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
    }
}

public sealed class PositionsSpot
{
    [JsonConverter(typeof(LenientStringConverter))]
    public string? Kind { get; set; }

    [JsonConverter(typeof(LenientStringConverter))]
    public string? Name { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public sealed class LenientObjectConverter<T> : JsonConverter<T>
    where T : class
{
    public override T? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A scalar, array or null where the object should be is skipped and read as null.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return null;
        }

        // The reader is a struct, so this copy marks the object's opening token; after a failed
        // deserialize the reader is restored to it and skipped to the closing brace, letting the
        // enclosing parse continue.
        var checkpoint = reader;
        // Only the listed exception types turn into null; any other exception from the inner
        // deserialize still reaches the caller.
        try
        {
            return JsonSerializer.Deserialize<T>(ref reader, options);
        }
        catch (Exception ex) when (ex is JsonException
                                       or ArgumentException
                                       or InvalidOperationException
                                       or FormatException
                                       or OverflowException
                                       or NotSupportedException)
        {
            reader = checkpoint;
            reader.Skip();
            return null;
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        T value,
        JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}
