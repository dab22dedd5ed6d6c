/*
 * Spotlight settings that keep a separate width and height for each of the three shapes and expose
 * the size of the current Shape through Width, Height and LongerSide. Every size change goes
 * through SetSize, which clamps and skips no-op writes. SetSize calls OnSizeChanged only when the
 * changed shape is the current one. OnSizeChanged then re-raises the derived size properties and
 * each size option's selection state. The four SizeOptions resize through ScaleTo, and an option
 * counts as selected while LongerSide matches its value.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics.Interaction;

namespace OblaRo.Settings;

public class SpotlightSettings : SettingsBase<SpotlightSettings>
{
    public const float MinSize = 16.0f;
    public const float MaxSize = 4000.0f;

    private static readonly SpotlightShape[] Shapes =
        [SpotlightShape.Round, SpotlightShape.Square, SpotlightShape.CrossBeam];

    private float _shadowOpacity;
    private SpotlightShape _shape;

    /// <summary>
    /// Both arrays are indexed by the shape's integer value, one slot for each entry in Shapes.
    /// </summary>
    private readonly float[] _widths = new float[Shapes.Length];
    private readonly float[] _heights = new float[Shapes.Length];

    public Options<float> SizeOptions { get; } = [];

    public SpotlightSettings()
    {
        InitializeOptions();
    }

    public override SpotlightSettings CloneEmpty()
    {
        return new SpotlightSettings();
    }

    public override void CopyTo(SpotlightSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // Sizes are copied through SetSize so the destination clamps them and raises its own
        // notifications. Shape is assigned last, and if it differs, the destination re-announces
        // the new shape's size.
        foreach (var shape in Shapes)
        {
            destination.SetSize(shape, GetWidth(shape), GetHeight(shape));
        }

        destination.ShadowOpacity = ShadowOpacity;
        destination.Shape = Shape;
    }

    public override void SetDefaults()
    {
        Shape = SpotlightShape.Round;
        SetSize(SpotlightShape.Round, 120.0f, 120.0f);
        SetSize(SpotlightShape.Square, 180.0f, 120.0f);
        SetSize(SpotlightShape.CrossBeam, 180.0f, 120.0f);
        ShadowOpacity = 0.75f;
    }

    private void InitializeOptions()
    {
        // Each option applies its value with ScaleTo. For example, choosing Medium on a 180×120
        // square makes it 320 wide, after which LongerSide equals 320 and Medium reports itself as
        // selected.
        SizeOptions.SetItems([
            new Option<float>("Small",  160.0f, v => ScaleTo(v), v => LongerSide.IsEquivalent(v)),
            new Option<float>("Medium", 320.0f, v => ScaleTo(v), v => LongerSide.IsEquivalent(v)),
            new Option<float>("Large",  500.0f, v => ScaleTo(v), v => LongerSide.IsEquivalent(v)),
            new Option<float>("Huge",   700.0f, v => ScaleTo(v), v => LongerSide.IsEquivalent(v))
        ]);
    }

    public SpotlightShape Shape
    {
        get => _shape;
        set
        {
            var oldShape = default(SpotlightShape);
            if (!Notifier.SetProperty(ref _shape, value, ref oldShape, true))
                return;

            // Width, Height and LongerSide read through the current shape, so switching shapes
            // changes them too and requires the flags and the size notifications as well.
            OnPropertyChanged(nameof(Shape));
            OnPropertyChanged(nameof(IsRound));
            OnPropertyChanged(nameof(IsSquare));
            OnPropertyChanged(nameof(IsCrossBeam));
            OnSizeChanged();
        }
    }

    public bool IsRound
    {
        get => Shape == SpotlightShape.Round;
        // Assigning false is ignored. A flag only changes the shape when it is set to true.
        set
        {
            if (value) Shape = SpotlightShape.Round;
        }
    }

    public bool IsSquare
    {
        get => Shape == SpotlightShape.Square;
        set
        {
            if (value) Shape = SpotlightShape.Square;
        }
    }

    public bool IsCrossBeam
    {
        get => Shape == SpotlightShape.CrossBeam;
        set
        {
            if (value) Shape = SpotlightShape.CrossBeam;
        }
    }

    public float Width
    {
        get => GetWidth(Shape);
        set => SetSize(Shape, value, GetHeight(Shape));
    }

    public float Height
    {
        get => GetHeight(Shape);
        set => SetSize(Shape, GetWidth(Shape), value);
    }

    public float LongerSide => Math.Max(Width, Height);

    public float GetWidth(SpotlightShape shape) => _widths[(int)shape];

    public float GetHeight(SpotlightShape shape) => _heights[(int)shape];

    public void SetSize(SpotlightShape shape, float width, float height)
    {
        width = Math.Clamp(width, MinSize, MaxSize);
        height = Math.Clamp(height, MinSize, MaxSize);

        var index = (int)shape;

        // If the clamped size matches what is stored, nothing is written and no events are raised.
        if (_widths[index].IsEquivalent(width) && _heights[index].IsEquivalent(height))
            return;

        _widths[index] = width;
        _heights[index] = height;

        // Sizes of shapes that are not current are stored silently, because no visible property
        // depends on them.
        if (shape == Shape)
        {
            OnSizeChanged();
        }
    }

    /// <summary>
    /// Scales the current shape so its longer side equals the given value,
    /// preserving the aspect ratio.
    /// </summary>
    public void ScaleTo(float longerSide)
    {
        var currentLonger = LongerSide;
        // A zero or negative target, or a current size of zero, would make the factor meaningless,
        // so nothing changes.
        if (currentLonger <= 0.0f || longerSide <= 0.0f)
            return;

        var factor = longerSide / currentLonger;

        // Equal sides take this branch. For example, a round 120×120 scaled to 500 gives a factor
        // of 500/120 and a result of 500×500.
        if (Width >= Height)
            SetSize(Shape, longerSide, Height * factor);
        else
            SetSize(Shape, Width * factor, longerSide);
    }

    private void OnSizeChanged()
    {
        OnPropertyChanged(nameof(Width));
        OnPropertyChanged(nameof(Height));
        OnPropertyChanged(nameof(LongerSide));

        foreach (var option in SizeOptions)
        {
            // The options' IsSelected values depend on LongerSide, so each option must re-announce
            // its state after any size change.
            option?.RaiseIsSelectedPropertyChanged();
        }
    }

    public float ShadowOpacity
    {
        get => _shadowOpacity;
        set
        {
            var oldOpacity = default(float);
            // The value is clamped to 0..1 before it is stored, so 1.5 is stored as 1.
            if (!Notifier.SetProperty(ref _shadowOpacity, Math.Clamp(value, 0.0f, 1.0f), ref oldOpacity, true))
                return;

            OnPropertyChanged(nameof(ShadowOpacity));
        }
    }
}
