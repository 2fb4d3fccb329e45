/*
 * Converts language pack entries between JSON and LanguagePackEntry, reading either a bare string
 * or an object whose value and evidence properties are matched case-insensitively. Read rejects
 * any other token, unknown or non-string properties, and an object that never closes. Write picks
 * the form by whether evidence is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// Reads and writes a <see cref="LanguagePackEntry"/> from either form: a bare
/// JSON string, or an object carrying <c>value</c> and, optionally, the
/// <c>evidence</c> for it. An entry without evidence is written back as a
/// string; one with evidence is written back as an object.
/// </summary>
public sealed class LanguagePackEntryJsonConverter : JsonConverter<LanguagePackEntry>
{
    public override LanguagePackEntry Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return new LanguagePackEntry(reader.GetString() ?? string.Empty, null);

        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException($"A language pack entry is a string or an object, not {reader.TokenType}");

        // Both start null. A missing value becomes an empty string and a missing evidence stays
        // null, so {"evidence":"x"} reads as ("", "x"). A repeated property keeps its last value.
        string? value = null, evidence = null;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                return new LanguagePackEntry(value ?? string.Empty, evidence);

            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Expected a property in a language pack entry");
            string property = reader.GetString()!;
            // Moves from the property name to its value token, which the checks below inspect.
            reader.Read();

            if (string.Equals(property, "value", StringComparison.OrdinalIgnoreCase))
            {
                if (reader.TokenType != JsonTokenType.String)
                    throw new JsonException("A language pack entry's value must be a string");
                value = reader.GetString();
            }
            else if (string.Equals(property, "evidence", StringComparison.OrdinalIgnoreCase))
            {
                if (reader.TokenType != JsonTokenType.String)
                    throw new JsonException("A language pack entry's evidence must be a string");
                evidence = reader.GetString();
            }
            else throw new JsonException($"Unknown language pack entry property '{property}'"
                + " (value, evidence)");
        }
        throw new JsonException("Unterminated language pack entry");
    }

    public override void Write(
        Utf8JsonWriter writer, LanguagePackEntry value, JsonSerializerOptions options)
    {
        // Null evidence is written as a bare string, so Read gives back an entry with null
        // evidence. An empty evidence string is not null, so it is still written as an object.
        if (value.Evidence is null)
        {
            writer.WriteStringValue(value.Value);
            return;
        }
        writer.WriteStartObject();
        writer.WriteString("value", value.Value);
        writer.WriteString("evidence", value.Evidence);
        writer.WriteEndObject();
    }
}
