/*
 * Maps GameSessionId to and from a JSON string using its ToString and TryParse, and reads an empty
 * or whitespace string as GameSessionId.Empty.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.Text.Json;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// JSON converter for GameSessionId value object.
/// </summary>
public sealed class GameSessionIdJsonConverter : JsonConverter<GameSessionId>
{
    public override GameSessionId Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A number, boolean or object token is rejected here before GetString is reached.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"Expected string for GameSessionId, got {reader.TokenType}");
        }

        var value = reader.GetString();
        // Blank text short-circuits to Empty, so only non-blank text that TryParse refuses ends in
        // a JsonException.
        if (string.IsNullOrWhiteSpace(value))
        {
            return GameSessionId.Empty;
        }

        if (!GameSessionId.TryParse(value, out var gameSessionId))
        {
            throw new JsonException($"Invalid GameSessionId format: '{value}'");
        }

        return gameSessionId;
    }

    public override void Write(
        Utf8JsonWriter writer,
        GameSessionId value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
