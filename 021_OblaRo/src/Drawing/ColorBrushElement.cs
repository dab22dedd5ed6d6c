namespace OblaRo.Drawing;

/// <summary>
/// A part of a brush drawn in one color, <see cref="Color"/>: its <see cref="BaseColor"/> tinted
/// by its <see cref="BlendColor"/>, as a <see cref="ColorBrush"/>. A brush pushes its own blend
/// color to its parts, unless a part's color is read-only.
/// </summary>
public abstract class ColorBrushElement : BrushElement
{
    private Color _baseColor = Colors.White;
    private Color _blendColor = Colors.White;
    private bool _isColorReadOnly;

    /// <summary>
    /// The color the blend color tints; white, so the part shows its blend color, unless set.
    /// </summary>
    public Color BaseColor
    {
        get => _baseColor;
        set => Notifier.SetProperty(ref _baseColor, value);
    }

    /// <summary>
    /// The tint laid over the base color. While <see cref="IsColorReadOnly"/> is set, setting it
    /// does nothing.
    /// </summary>
    public Color BlendColor
    {
        get => _blendColor;
        set
        {
            if (IsColorReadOnly) return;
            Notifier.SetProperty(ref _blendColor, value);
        }
    }

    /// <summary>
    /// The color drawn: the base color multiplied by the blend color, channel by channel.
    /// </summary>
    public Color Color => ColorBrush.Multiply(BaseColor, BlendColor);

    public bool IsColorReadOnly
    {
        get => _isColorReadOnly;
        set => Notifier.SetProperty(ref _isColorReadOnly, value);
    }

    /// <summary>
    /// Copies the color and its read-only flag, the color first so a read-only destination still
    /// takes it.
    /// </summary>
    public override void CopyTo(BrushElement destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is not ColorBrushElement element)
            return;

        element.IsColorReadOnly = false;
        element.BaseColor = BaseColor;
        element.BlendColor = BlendColor;
        element.IsColorReadOnly = IsColorReadOnly;
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance) =>
        ReferenceEquals(other, this) ||
        (other is ColorBrushElement element &&
         element.BaseColor == BaseColor && element.BlendColor == BlendColor &&
         element.IsColorReadOnly == IsColorReadOnly);
}

/// <summary>
/// A <see cref="ColorBrushElement"/> of a concrete type, which makes its own empty instances.
/// </summary>
/// <typeparam name="TSelf">The derived type.</typeparam>
public abstract class ColorBrushElement<TSelf> : ColorBrushElement
    where TSelf : ColorBrushElement<TSelf>, new()
{
    public override BrushElement CloneEmpty() => new TSelf();
}
