using System.ComponentModel;

namespace OblaRo.Graphics;

/// <summary>
/// Complete stroke representation with all necessary properties
/// </summary>
[TypeConverter(typeof(StrokeTypeConverter))]
public sealed record Stroke(
        Brush Brush,
        float Thickness = 1.0f,
        StrokeJointStyle JointStyle = StrokeJointStyle.Rounded)
{
    /// <summary>
    /// Gets a stroke instance that produces an invisible outline.
    /// </summary>
    /// <remarks>
    /// Do not confuse this with a reset or plain fill-only shape style.
    /// </remarks>
    public static Stroke None { get; } = new(
        Brush: new Brush.SolidColor(Colors.Transparent),
        Thickness: 0.0f,
        JointStyle: StrokeJointStyle.Rounded);
}
