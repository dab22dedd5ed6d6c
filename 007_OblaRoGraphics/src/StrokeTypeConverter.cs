/*
 * Lets a Stroke be read from and written as its authored string, deferring both directions to
 * StrokeFormat and leaving other types to the base converter.
 */
using System.ComponentModel;
using System.Globalization;

namespace OblaRo.Graphics;

/// <summary>
/// Converts a <see cref="Stroke"/> to and from its authored string through <see cref="StrokeFormat"/>.
/// </summary>
public sealed class StrokeTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType) =>
        destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

    /// <summary>
    /// Any parse failure comes from StrokeFormat.Parse; non-string values go to the base converter.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string text ? StrokeFormat.Parse(text) : base.ConvertFrom(context, culture, value);

    /// <summary>
    /// Only a Stroke written as a string uses StrokeFormat; other values and targets fall back to
    /// the base behaviour.
    /// </summary>
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType) =>
        destinationType == typeof(string) && value is Stroke stroke
            ? StrokeFormat.Format(stroke)
            : base.ConvertTo(context, culture, value, destinationType);
}
