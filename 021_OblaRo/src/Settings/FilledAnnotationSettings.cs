/*
 * Adds a fill color and a fill pattern to the stroked annotation settings, then applies them to
 * annotations or copies them to other settings. SetDefaults builds the pattern options and resets
 * colors and stroke. CopyTo for an annotation turns FillColor and FillPattern into the style's
 * fill brush, while CopyTo for settings copies both values across. A FillColor change fires three
 * callbacks, but a FillPattern change goes only through the notifier.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using CUE = OblaRo;

namespace OblaRo.Settings;


/// <summary>
/// Settings specific to <see cref="FilledAnnotation"/> implementations.
/// </summary>
public class FilledAnnotationSettings : StrokedAnnotationSettings
{
	#region Fields

	Color _fillColor;
	Brush? _fillPattern;

	#endregion

	#region Methods

	/// <inheritdoc />
	public override void SetDefaults()
	{
		// Base defaults run first, so the stroke values assigned at the end of this method replace
		// whatever the base set.
		base.SetDefaults();

		// Each setter stores v?.Clone() rather than v, and each matcher uses IsEquivalent rather
		// than reference equality, so a stored clone still matches its option. Solid is flagged
		// IsDefault and sits last, in line with OptionPosition.Last on FillPatternOptions.
		FillPatternOptions.SetItems(
			ReadOnlyArray.ToReadOnly(new Option<Brush>?[]
			{
				new Option<Brush>("Fade In", CUE.Drawing.Brushes.FadeIn, (v) => FillPattern = v?.Clone(), (v) => FillPattern?.IsEquivalent(v) ?? false),
				new Option<Brush>("Fade Out", CUE.Drawing.Brushes.FadeOut, (v) => FillPattern = v?.Clone(), (v) => FillPattern?.IsEquivalent(v) ?? false),
				new Option<Brush>("Unicorn", CUE.Drawing.Brushes.Unicorn, (v) => FillPattern = v?.Clone(), (v) => FillPattern?.IsEquivalent(v) ?? false),
				null,
				new Option<Brush>("Solid", CUE.Drawing.Brushes.Transparent, (v) => FillPattern = v?.Clone(), (v) => FillPattern?.IsEquivalent(v) ?? false) { IsDefault = true }
			})
		);
		
		// Transparent is the brush behind the Solid option, so the default option reads as
		// selected after a reset.
		FillPattern = CUE.Drawing.Brushes.Transparent;
		StrokeColor = Colors.Red;
		FillColor = Colors.Red;
		StrokeThickness = 2;
		Opacity = 1f;
		BlendMode = BlendMode.Normal;
	}

	/// <inheritdoc />
	public override bool IsEquivalent(object? other, Tolerance? tolerance)
	{
		if (!base.IsEquivalent(other, tolerance))
			return false;

		if (other is not FilledAnnotationSettings s)
			return false;
		
		if (FillColor != s.FillColor)
			return false;

		// A null pattern matches only another null pattern. When both are set, they are compared
		// with the given tolerance, or with DefaultEquivalencyTolerance when none is passed.
		if (FillPattern is null && s.FillPattern is not null)
			return false;
		
		if (FillPattern is not null && s.FillPattern is null)
			return false;
		
		if (FillPattern is not null 
		 && !FillPattern.IsEquivalent(s.FillPattern, tolerance ?? DefaultEquivalencyTolerance))
		{
		 	return false;
		}

		return true;
	}

	/// <inheritdoc />
	public override void CopyTo(Drawing.Annotations.Annotation destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);

        // Annotations whose style is not a FilledStyle receive only what the base call copies.
        if (destination.Style is not FilledStyle filledStyle)
            return;

        // Fill
        Color fillColor = this.FillColor;
        Brush? fillPattern = this.FillPattern;
		
		// No pattern means a plain fill: a null FillPattern with a red FillColor gives a red
		// SolidColorBrush.
		if (fillPattern is null)
		{
			filledStyle.Fill = new SolidColorBrush(fillColor);
			return;
		}

		// Color brush pattern
		if (fillPattern is ColorBrush cbrush)
		{
			// Clone(true) is used whatever deepCopy says, so setting BlendColor changes the
			// annotation's copy and not the FillPattern held by these settings.
			var clonedCBrush = (ColorBrush)cbrush.Clone(true);
			clonedCBrush.BlendColor = fillColor;
			filledStyle.Fill = clonedCBrush;
			return;
		}

		// Other brush patterns do not accept blend
		filledStyle.Fill = deepCopy ? fillPattern.Clone(true) : fillPattern;
	}

	/// <inheritdoc />
	public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);

		if (destination is not FilledAnnotationSettings filledDest)
			return;

		filledDest.FillColor = this.FillColor;
		// The destination gets the result of Clone, with deepCopy choosing its depth, and not this
		// object's own brush reference.
		filledDest.FillPattern = FillPattern?.Clone(deepCopy);
	}

	/// <inheritdoc />
	protected override void FillSerializableFields(Data.IDataFields fields)
	{
		base.FillSerializableFields(fields);

		fields
			.ForType<FilledAnnotationSettings>()
			.Add<Color>("FillColor", r => r.FillColor, (r, v) => r.FillColor = v);
	}

	/// <summary>
	/// Called when <see cref="FillColor"/> changes.
	/// </summary>
	protected virtual void OnFillColorChanged() { }

	#endregion

	#region Properties

	/// <inheritdoc />
	public override Color? PredominantColor
	{ 
		get => FillColor;
		set 
		{
			if (!value.HasValue)
				return;

			// Both assignments run inside one Notifier suspension scope, which ends when the using
			// block disposes it. Fill is set before stroke.
			using (Notifier.BeginSuspensionScope())
			{
				FillColor = value.Value;
				StrokeColor = value.Value;
			}
		}
	}

	/// <summary>
	/// Gets or sets the fill color.
	/// </summary>
	public Color FillColor
	{
		get => _fillColor;
		set
		{
			// Transparent is refused without error: setting it after Red leaves FillColor at Red
			// and fires no callbacks.
			if (value == Colors.Transparent)
				return;

			if (!Notifier.SetProperty(ref _fillColor, value))
				return; 

			// These run only when SetProperty returns true, in this order: the OnFillColorChanged
			// hook, then OnPropertyChanged, then RaiseColorChanged.
			OnFillColorChanged();
			OnPropertyChanged();
			RaiseColorChanged();
		}
	}

	/// <summary>
	/// Gets or sets the fill pattern.
	/// </summary>
	public Brush? FillPattern
	{
		get => _fillPattern;
		set => Notifier.SetProperty(ref _fillPattern, value);
	}
	
	/// <summary>
	/// Gets the available fill pattern options.
	/// </summary>
	public Options<Brush> FillPatternOptions { get; } = new()
	{
		DefaultValuePosition = OptionPosition.Last
	};

	#endregion
}
