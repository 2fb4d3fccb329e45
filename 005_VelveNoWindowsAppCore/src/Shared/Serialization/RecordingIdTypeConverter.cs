/*
 * Lets TypeConverter-based consumers such as Gridify filters build a RecordingId from a string or
 * Guid, and turn one back into a string or Guid. Null or blank input becomes RecordingId.Empty.
 * Types not listed fall through to the base TypeConverter.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.ComponentModel;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System.Globalization;

/// <summary>
/// TypeConverter for RecordingId to support Gridify.
/// Converts between RecordingId and supported filter types (string, Guid).
/// </summary>
public sealed class RecordingIdTypeConverter : TypeConverter
{
    /// <summary>
    /// A true result for string does not promise success: ConvertFrom still throws for a non-blank
    /// string TryParse refuses.
    /// </summary>
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || sourceType == typeof(Guid) || base.CanConvertFrom(context, sourceType);

    /// <summary>
    /// The blank-string arm is checked before TryParse. A Guid is wrapped as-is. A string that
    /// fails parsing reaches the base ConvertFrom, which throws.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value switch
        {
            string str when string.IsNullOrWhiteSpace(str) => RecordingId.Empty,
            string str when RecordingId.TryParse(str, out var id) => id,
            Guid guid => new RecordingId(guid),
            null => RecordingId.Empty,
            _ => base.ConvertFrom(context, culture, value)
        };

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType) =>
        destinationType == typeof(string) || destinationType == typeof(Guid) || base.CanConvertTo(context, destinationType);

    /// <summary>
    /// A RecordingId value gives its ToString for a string target and its Value for a Guid target.
    /// Other values or targets defer to the base converter.
    /// </summary>
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type? destinationType)
    {
        if (value is RecordingId recordingId)
        {
            if (destinationType == typeof(string))
                return recordingId.ToString();
            if (destinationType == typeof(Guid))
                return recordingId.Value;
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}
