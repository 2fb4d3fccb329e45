/*
 * Lets TypeConverter-based consumers such as Gridify convert between strings and InputSessionId.
 * Only string is handled here, with no Guid path and no empty-value fallback.
 */
namespace VelveNo.WindowsApp.Core.Shared.Serialization;

using System.ComponentModel;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

/// <summary>
/// Type converter for InputSessionId to ensure compatibility with Gridify and other serialization frameworks.
/// </summary>
public sealed class InputSessionIdTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    /// <summary>
    /// A string that TryParse rejects, and any non-string value, goes to the base ConvertFrom,
    /// which throws NotSupportedException instead of returning a default.
    /// </summary>
    public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value) =>
        value is string str && InputSessionId.TryParse(str, out var sessionId)
            ? sessionId
            : base.ConvertFrom(context, culture, value);

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
    {
        // Both conditions must hold: an InputSessionId requested as a string returns its ToString.
        // Any other value or target type is left to the base converter.
        return destinationType == typeof(string) && value is InputSessionId sessionId
            ? sessionId.ToString()
            : base.ConvertTo(context, culture, value, destinationType);
    }
}
