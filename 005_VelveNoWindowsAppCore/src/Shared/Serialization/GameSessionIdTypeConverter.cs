/*
 * Lets TypeConverter-based consumers such as Gridify filters turn strings or Guids into
 * GameSessionId, and turn a GameSessionId back into a string or Guid. Blank or null input becomes
 * GameSessionId.Empty. Any other source type falls through to the base TypeConverter.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.ComponentModel;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System.Globalization;

/// <summary>
/// TypeConverter for GameSessionId to support Gridify.
/// Converts between GameSessionId and supported filter types (string, Guid).
/// </summary>
public sealed class GameSessionIdTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || sourceType == typeof(Guid) || base.CanConvertFrom(context, sourceType);

    /// <summary>
    /// Arms are tried in order. A blank string matches first and never reaches TryParse. A string
    /// that TryParse rejects falls to the base call, which throws rather than returning Empty.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value switch
        {
            string str when string.IsNullOrWhiteSpace(str) => GameSessionId.Empty,
            string str when GameSessionId.TryParse(str, out var id) => id,
            Guid guid => new GameSessionId(guid),
            null => GameSessionId.Empty,
            _ => base.ConvertFrom(context, culture, value)
        };

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType) =>
        destinationType == typeof(string) || destinationType == typeof(Guid) || base.CanConvertTo(context, destinationType);

    /// <summary>
    /// Only a GameSessionId value is handled here: a string target gets its ToString and a Guid
    /// target gets the wrapped Value. Every other pairing goes to the base conversion.
    /// </summary>
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type? destinationType)
    {
        if (value is GameSessionId sessionId)
        {
            if (destinationType == typeof(string))
                return sessionId.ToString();
            if (destinationType == typeof(Guid))
                return sessionId.Value;
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}
