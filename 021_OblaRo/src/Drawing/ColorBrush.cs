using OblaRo.Data;

namespace OblaRo.Drawing;

/// <summary>
/// A brush with one color, <see cref="Color"/>: its <see cref="BaseColor"/> tinted by its
/// <see cref="BlendColor"/>, channel by channel. The base color defaults to white, so a brush shows
/// its blend color unless a base color is set.
/// </summary>
public abstract class ColorBrush : Brush
{
    private Color _baseColor = Colors.White;
    private Color _blendColor = Colors.White;
    private bool _isColorReadOnly;

    protected ColorBrush()
    {
    }

    protected ColorBrush(Color blendColor)
    {
        _blendColor = blendColor;
    }

    /// <summary>
    /// The color drawn: the base color multiplied by the blend color, channel by channel.
    /// </summary>
    public Color Color => Multiply(BaseColor, BlendColor);

    public Color BaseColor
    {
        get => _baseColor;
        set
        {
            if (!Notifier.SetProperty(ref _baseColor, value)) return;
            OnColorChanged();
        }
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
            if (IsColorReadOnly || !Notifier.SetProperty(ref _blendColor, value)) return;
            OnColorChanged();
        }
    }

    public bool IsColorReadOnly
    {
        get => _isColorReadOnly;
        set => Notifier.SetProperty(ref _isColorReadOnly, value);
    }

    public override bool CanEditPredominantColor => !IsColorReadOnly;

    /// <summary>
    /// Reads <see cref="Color"/>; a set value becomes the blend color. A null value is ignored.
    /// </summary>
    public override Color? PredominantColor
    {
        get => Color;
        set
        {
            if (value is { } color)
                BlendColor = color;
        }
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance) =>
        ReferenceEquals(other, this) ||
        (other is ColorBrush brush && brush.GetType() == GetType() &&
         brush.BaseColor == BaseColor && brush.BlendColor == BlendColor &&
         brush.IsColorReadOnly == IsColorReadOnly);

    public override string ToString() => this.ToDiagnostic(Color);

    /// <summary>
    /// Raised when the base or blend color changes; the brush then reports a change.
    /// </summary>
    protected virtual void OnColorChanged()
    {
        OnChanged();
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(PredominantColor));
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        // The read-only flag comes last, so a copy sets the blend color before it locks it.
        fields.ForType<ColorBrush>()
              .Add<Color>(nameof(BaseColor), r => r.BaseColor, (r, v) => r.BaseColor = v)
              .Add<Color>(nameof(BlendColor), r => r.BlendColor, (r, v) => r.BlendColor = v)
              .Add<bool>(nameof(IsColorReadOnly), r => r.IsColorReadOnly, (r, v) => r.IsColorReadOnly = v);
    }

    /// <summary>
    /// Multiplies two colors channel by channel, alpha included: white leaves a color as it is,
    /// transparent makes it transparent.
    /// </summary>
    internal static Color Multiply(Color a, Color b) => new(
        (byte)(a.A * b.A / 255),
        (byte)(a.R * b.R / 255),
        (byte)(a.G * b.G / 255),
        (byte)(a.B * b.B / 255));
}

/// <summary>
/// A <see cref="ColorBrush"/> of a concrete type, which makes its own empty instances.
/// </summary>
/// <typeparam name="TSelf">The derived type.</typeparam>
public abstract class ColorBrush<TSelf> : ColorBrush
    where TSelf : ColorBrush<TSelf>, new()
{
    protected ColorBrush()
    {
    }

    protected ColorBrush(Color blendColor) : base(blendColor)
    {
    }

    public override Brush CloneEmpty() => new TSelf();
}
