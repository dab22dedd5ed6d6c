/*
 * Holds the stroke colour, thickness, pattern, opacity and blend mode for stroked annotations, and
 * pushes them into other settings objects and into an annotation's style. SetDefaults first builds
 * the blend-mode, pattern and thickness option lists and then assigns starting values. The options
 * are lambdas that read and write this instance's properties, so selecting an option changes these
 * settings directly. The CopyTo overloads copy values outward, IsEquivalent compares two
 * instances, and FillSerializableFields registers fields for persistence.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;

namespace OblaRo.Settings;

public class StrokedAnnotationSettings : AnnotationSettings
{
	/// <summary>
	/// Runs InitializeOptions on every call, after the base defaults, and then assigns the stroke
	/// values.
	/// </summary>
	public override void SetDefaults()
	{
		base.SetDefaults();

		InitializeOptions();

		StrokePattern      = Brushes.Transparent;
		StrokeColor        = Colors.Red;
		StrokeThickness    = 2f;
		Opacity            = 1f;
		BlendMode          = BlendMode.Normal;
	}

	public override AnnotationSettings CloneEmpty() =>
		new StrokedAnnotationSettings();

	/// <summary>
	/// Builds a new Stroke object instead of changing the annotation's existing one. Opacity and
	/// blend mode apply to any style, but the stroke applies only to a StrokedStyle.
	/// </summary>
	public override void CopyTo(Annotation destination, bool deepCopy = false)
	{
		if (destination.Style is StrokedStyle s)
		{
			// A thickness of 0, which is the default thickness option, removes the stroke
			// entirely, whatever the colour or pattern.
			if (StrokeThickness == 0)
			 	s.Stroke = null;
			else
			{
				// The pattern is deep-cloned so the annotation never shares a brush with these
				// settings. With no pattern set, a new SolidColorBrush is used instead.
				var brush = StrokePattern?.Clone(true) ?? new SolidColorBrush();
				// Only colour brushes take the stroke colour, through BlendColor. Other brush
				// types keep their own colours.
				if (brush is ColorBrush colorBrush)
					colorBrush.BlendColor = StrokeColor;
			 	s.Stroke = new Stroke {
					Thickness = StrokeThickness,
					Brush     = brush,
				};
			}
		}

		destination.Style.Opacity = Opacity;
		destination.Style.BlendMode = BlendMode;
	}

	/// <summary>
	/// Colour and blend mode must match exactly. Opacity, thickness and the pattern are compared
	/// within the tolerance. A pattern set on only one side never matches.
	/// </summary>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		if (other is not StrokedAnnotationSettings o)
			return false;

		if (StrokeColor != o.StrokeColor)
			return false;
		if ((StrokePattern == null && o.StrokePattern != null) ||
		    (StrokePattern != null && o.StrokePattern == null))
			return false;
		if (StrokePattern is not null &&
			!StrokePattern.IsEquivalent(o.StrokePattern, tolerance))
			return false;
		if (!Opacity.IsEquivalent(o.Opacity, tolerance))
			return false;
		if (!StrokeThickness.IsEquivalent(o.StrokeThickness, tolerance))
			return false;
		if (BlendMode != o.BlendMode)
			return false;

		return true;
	}

	/// <summary>
	/// Does nothing when the destination is not a StrokedAnnotationSettings. The pattern is cloned,
	/// deeply only when deepCopy is true.
	/// </summary>
	public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
	{
		if (destination is StrokedAnnotationSettings typedDest)
		{
			typedDest.StrokeColor = StrokeColor;
			typedDest.StrokeThickness = StrokeThickness;
			typedDest.StrokePattern = StrokePattern?.Clone(deepCopy);
			typedDest.BlendMode = BlendMode;
			typedDest.Opacity = Opacity;
		}
	}

	/// <summary>
	/// Registers only StrokeColor and StrokeThickness here, on top of whatever the base registers.
	/// </summary>
	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		fields.ForType<StrokedAnnotationSettings>()
			  .Add("StrokeColor", r => r.StrokeColor, (r, v) => r.StrokeColor = v)
			  .Add("StrokeThickness", r => r.StrokeThickness, (r, v) => r.StrokeThickness = v);
	}

	/// <summary>
	/// Null entries sit between groups of items. The items marked IsDefault are Normal, Solid and a
	/// thickness of 0.
	/// </summary>
	private void InitializeOptions()
	{
		BlendModeOptions.SetItems([
			new ("Colorize", BlendMode.Screen,    v => BlendMode = v, v => BlendMode == v),
			new ("Highlight", BlendMode.Multiply, v => BlendMode = v, v => BlendMode == v),
			new ("Invert", BlendMode.Exclusion,   v => BlendMode = v, v => BlendMode == v),
			null,
			new ("Normal", BlendMode.Normal,      v => BlendMode = v, v => BlendMode == v) { IsDefault = true },
		]);
		// Each pattern option stores a clone rather than the shared Brushes instance. For that
		// reason, selection is tested with IsEquivalent and not by reference.
		StrokePatternOptions.SetItems([
			new Option<Brush>("Fade In", Brushes.FadeIn,
				v => StrokePattern   = v?.Clone(), v => StrokePattern?.IsEquivalent(v) == true),
			new Option<Brush>("Fade Out", Brushes.FadeOut,
				v => StrokePattern   = v?.Clone(), v => StrokePattern?.IsEquivalent(v) == true),
			new Option<Brush>("Unicorn", Brushes.Unicorn,
				v => StrokePattern   = v?.Clone(), v => StrokePattern?.IsEquivalent(v) == true),
			null,
			new Option<Brush>("Solid", Brushes.Transparent,
				v => StrokePattern   = v?.Clone(), v => StrokePattern?.IsEquivalent(v) == true) { IsDefault = true },
		]);
		StrokeThicknessOptions.SetItems([
			new Option<float>(0, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)) { IsDefault = true },
			null,
			new (0.25f,             v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (0.75f,             v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (1,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (2,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (3,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (4,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (5,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (6,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (7,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (8,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (9,                 v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (10,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (12,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (14,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (16,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (18,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (20,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (40,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (60,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (80,                v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new (100,               v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
		]);
	}

	/// <summary>
	/// Reads and writes StrokeColor. A null assignment is ignored.
	/// </summary>
	public override Color? PredominantColor
	{
		get => StrokeColor;
		set { if (value.HasValue) StrokeColor = value.Value; }
	}

	/// <summary>
	/// When SetProperty returns false, the setter returns early. Otherwise it raises a StrokeColor
	/// change notification and RaiseColorChanged.
	/// </summary>
	public Color StrokeColor {
		get => _strokeColor;
		set {
			if (!Notifier.SetProperty(ref _strokeColor, value, out var oldValue))
				return;
			OnPropertyChanged(nameof(StrokeColor));
			RaiseColorChanged();
		}
	}
	public float StrokeThickness {
		get => _strokeThickness;
		set => Notifier.SetProperty(ref _strokeThickness, value);
	}
	public Brush? StrokePattern {
		get => _strokePattern;
		set => Notifier.SetProperty(ref _strokePattern, value);
	}

	public BlendMode BlendMode
	{
		get => _blendMode;
		set => Notifier.SetProperty(ref _blendMode, value);
	}
	public float Opacity
	{
		get => _opacity;
		set => Notifier.SetProperty(ref _opacity, value);
	}

	/// <summary>
	/// Hides an inherited member of the same name with a new Options instance, so the base's list
	/// is not the one filled here.
	/// </summary>
	public new Options<BlendMode> BlendModeOptions { get; } = new() { DefaultValuePosition = OptionPosition.Last };
	public Options<Brush> StrokePatternOptions { get; } = new() { DefaultValuePosition = OptionPosition.Last };
	public Options<float> StrokeThicknessOptions { get; } = [ ];

	// State.

	private Color _strokeColor = default!;
	private float _strokeThickness;
	private Brush? _strokePattern = default!;
	private BlendMode _blendMode = BlendMode.Normal;
	private float _opacity = 1f;
}
