/*
 * Writes InputSessionId as its ToString text and parses it back with InputSessionId.TryParse,
 * throwing JsonException for any text it refuses.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.Text.Json;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

/// <summary>
/// JSON converter for InputSessionId to ensure proper serialization/deserialization.
/// </summary>
public sealed class InputSessionIdJsonConverter : JsonConverter<InputSessionId>
{
    public override InputSessionId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Unlike the other id converters, this one neither checks the token type nor maps blank
        // text to an empty id. GetString throws for a number or other non-string token.
        var value = reader.GetString();
        return InputSessionId.TryParse(value, out var sessionId)
            ? sessionId
            : throw new JsonException($"Invalid InputSessionId: '{value}'");
    }

    public override void Write(Utf8JsonWriter writer, InputSessionId value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
}
