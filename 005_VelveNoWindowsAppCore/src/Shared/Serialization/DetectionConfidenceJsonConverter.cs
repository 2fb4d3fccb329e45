/*
 * Reads and writes DetectionConfidence as JSON. A JSON number or a numeric string is read back
 * through DetectionConfidence.From. Writing always emits the bare Value as a JSON number, so
 * strings are accepted on input but never produced.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.Text.Json;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// JSON converter for DetectionConfidence value object.
/// </summary>
public sealed class DetectionConfidenceJsonConverter : JsonConverter<DetectionConfidence>
{
    public override DetectionConfidence Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                var strValue = reader.GetString();
                // Null, empty or whitespace text yields DetectionConfidence.None. Other text is
                // parsed with the invariant culture, so "0.85" reads as 0.85 on any machine
                // locale, while "0,85" fails the parse and throws.
                return string.IsNullOrWhiteSpace(strValue)
                    ? DetectionConfidence.None
                    : float.TryParse(strValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fVal)
                        ? DetectionConfidence.From(fVal)
                        : throw new JsonException($"Invalid DetectionConfidence format: '{strValue}'");

            case JsonTokenType.Number:
                return DetectionConfidence.From(reader.GetSingle());

            default:
                throw new JsonException($"Expected number or string for DetectionConfidence, got {reader.TokenType}");
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        DetectionConfidence value,
        JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value.Value);
    }
}
