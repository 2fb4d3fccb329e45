using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.Models.Mapping;

/// <summary>
/// Reads a string field the way <see cref="LenientObjectConverter{T}"/> reads an object: any
/// non-string token (number, bool, object, array) is skipped and read as null instead of failing
/// the whole document.
/// </summary>
public sealed class LenientStringConverter : JsonConverter<string>
{
    public override string? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            reader.Skip();
            return null;
        }

        return reader.GetString();
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
