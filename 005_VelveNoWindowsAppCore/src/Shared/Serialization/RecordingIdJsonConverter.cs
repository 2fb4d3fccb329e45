/*
 * Serializes RecordingId as a JSON string from ToString and reads it back with
 * RecordingId.TryParse, reading blank text as RecordingId.Empty.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.Text.Json;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// JSON converter for RecordingId value object.
/// </summary>
public sealed class RecordingIdJsonConverter : JsonConverter<RecordingId>
{
    public override RecordingId Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Only string tokens are accepted; any other token type throws here with the token type
        // named in the message.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"Expected string for RecordingId, got {reader.TokenType}");
        }

        var value = reader.GetString();
        // Empty or whitespace text becomes Empty. Non-blank text that TryParse refuses, such as
        // "abc", throws JsonException below.
        if (string.IsNullOrWhiteSpace(value))
        {
            return RecordingId.Empty;
        }

        if (!RecordingId.TryParse(value, out var recordingId))
        {
            throw new JsonException($"Invalid RecordingId format: '{value}'");
        }

        return recordingId;
    }

    public override void Write(
        Utf8JsonWriter writer,
        RecordingId value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
