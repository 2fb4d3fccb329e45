/*
 * Reads and writes Resolution as a JSON string, handing the text mapping in both directions to
 * ResolutionHelper.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VelveNo.Core.Helpers;

namespace VelveNo.Core.Contracts.Entitlements;

/// <summary>Reads and writes <see cref="Resolution"/> as its display string.</summary>
public sealed class ResolutionJsonConverter : JsonConverter<Resolution>
{
    public override Resolution Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        // GetString returns null only for a JSON null token, which is rejected here with a
        // JsonException; a numeric token makes GetString itself throw.
        if (value is null)
            throw new JsonException("Resolution value must be a string.");

        return ResolutionHelper.Parse(value);
    }

    public override void Write(Utf8JsonWriter writer, Resolution value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(ResolutionHelper.ToString(value));
    }
}
