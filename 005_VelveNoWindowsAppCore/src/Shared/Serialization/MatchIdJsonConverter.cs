/*
 * Maps MatchId to and from a JSON string through ToString and MatchId.TryParse, reading blank text
 * as MatchId.Empty.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.Text.Json;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// JSON converter for MatchId value object.
/// </summary>
public sealed class MatchIdJsonConverter : JsonConverter<MatchId>
{
    public override MatchId Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Number and other non-string tokens fail here instead of reaching GetString.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"Expected string for MatchId, got {reader.TokenType}");
        }

        var value = reader.GetString();
        // Whitespace such as "  " returns Empty without calling TryParse.
        if (string.IsNullOrWhiteSpace(value))
        {
            return MatchId.Empty;
        }

        if (!MatchId.TryParse(value, out var matchId))
        {
            throw new JsonException($"Invalid MatchId format: '{value}'");
        }

        return matchId;
    }

    public override void Write(
        Utf8JsonWriter writer,
        MatchId value,
        JsonSerializerOptions options)
    {
        // Read only loads back text that TryParse accepts, so the ToString form written here has
        // to stay parseable.
        writer.WriteStringValue(value.ToString());
    }
}
