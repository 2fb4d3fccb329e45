/*
 * Converts strings and Guids into MatchId, and a MatchId back into a string or Guid, for
 * TypeConverter-based consumers such as Gridify filters. Null or blank input becomes
 * MatchId.Empty. Unsupported types fall through to the base TypeConverter.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.ComponentModel;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System.Globalization;

/// <summary>
/// TypeConverter for MatchId to support Gridify.
/// Converts between MatchId and supported filter types (string, Guid).
/// </summary>
public sealed class MatchIdTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || sourceType == typeof(Guid) || base.CanConvertFrom(context, sourceType);

    /// <summary>
    /// Order matters: the blank-string arm precedes TryParse, and a Guid is wrapped directly
    /// without parsing. A non-blank string that fails TryParse reaches the base call and throws.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value switch
        {
            string str when string.IsNullOrWhiteSpace(str) => MatchId.Empty,
            string str when MatchId.TryParse(str, out var id) => id,
            Guid guid => new MatchId(guid),
            null => MatchId.Empty,
            _ => base.ConvertFrom(context, culture, value)
        };

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType) =>
        destinationType == typeof(string) || destinationType == typeof(Guid) || base.CanConvertTo(context, destinationType);

    /// <summary>
    /// For a MatchId, a string target returns its ToString and a Guid target returns the wrapped
    /// Value. Every other case goes to the base ConvertTo.
    /// </summary>
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type? destinationType)
    {
        if (value is MatchId matchId)
        {
            if (destinationType == typeof(string))
                return matchId.ToString();
            if (destinationType == typeof(Guid))
                return matchId.Value;
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}
