/*
 * Extends the fill settings with font family, size, weight, style flags and alignment, and copies
 * them into other settings, into a TextStyle's format or into a TextFormat. SetDefaults fills the
 * font-family and font-size option lists, sets text defaults and clears the stroke. Each CopyTo
 * overload calls its base version first, then adds the text fields.
 */
using System;
using System.Linq;

using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Media;

namespace OblaRo.Settings;

public class TextAnnotationSettings : FilledAnnotationSettings, ITextFormat
{
	public override void SetDefaults()
	{
		base.SetDefaults();

		InitializeOptions();

		// The stroke is cleared here: no pattern, a transparent colour and a thickness of 0.
		FontSize        = 16;
		FontFamily      = OblaRo.Media.FontFamily.SourceSans.PersistedName;
		Weight          = TextWeight.Normal;
		StrokePattern   = null;
		StrokeColor     = Colors.Transparent;
		StrokeThickness = 0;
	}

	/// <summary>
	/// This is an explicit interface implementation, reachable only through an ITextFormat
	/// reference. It compares text formatting only, not fill or stroke.
	/// </summary>
	bool ITextFormat.IsEquivalent(ITextFormat? other, Tolerance tolerance)
	{
		if (other == null)
			return false;
		if (other.Weight != Weight ||
			other.IsItalic != IsItalic ||
			other.IsStrikeThrough != IsStrikeThrough ||
			other.IsUnderlined != IsUnderlined)
			return false;

		// The font family is compared as an exact, case-sensitive string.
		if (FontFamily != other.FontFamily ||
			!FontSize.IsEquivalent(other.FontSize, tolerance) ||
			other.Alignment != Alignment)
			return false;

		if (FontSize != other.FontSize)
			return false;

		return true;
	}

	public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);

		if (destination is TextAnnotationSettings typedDest)
		{
			typedDest.FontSize = FontSize;
			typedDest.FontFamily = FontFamily;
			typedDest.Weight = Weight;
			typedDest.IsItalic = IsItalic;
			typedDest.IsUnderlined = IsUnderlined;
			typedDest.IsStrikeThrough = IsStrikeThrough;
			typedDest.Alignment = Alignment;
		}
	}

	public override void CopyTo(Annotation destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);

		// The format is copied only when the style is a TextStyle. Other styles get only the base
		// values.
		if (destination.Style is TextStyle destStyle)
			this.CopyTo(destStyle.Format);
	}

	public void CopyTo(TextFormat destination, bool deepCopy = false)
	{
		destination.FontSize              = FontSize;
		destination.FontFamily            = FontFamily;
		destination.Weight                = Weight;
		destination.IsItalic              = IsItalic;
		destination.IsUnderlined          = IsUnderlined;
		destination.IsStrikeThrough       = IsStrikeThrough;
		destination.Alignment             = Alignment;
	}

	private void InitializeOptions()
	{
		// Each option stores a family's persisted name. An option counts as selected when the
		// canonical form of the current FontFamily equals that name.
		FontFamilyOptions.SetItems(OblaRo.Media.FontFamily.Selectable.Select(f =>
			new Option<string>(f.DisplayName, f.PersistedName, v => FontFamily = v,
						 				   		  v => OblaRo.Media.FontFamily.CanonicalName(FontFamily) == v)).ToArray());
		FontSizeOptions.SetItems([
			new Option<float>(8, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(9, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(10, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(11, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(12, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(14, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(16, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(18, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(20, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(24, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(28, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(36, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(50, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(75, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
			new Option<float>(100, v => FontSize = v, v => FontSize.IsEquivalent(v) ),
		]);
	}

	public string FontFamily {
		get => _fontFamily;
		set => Notifier.SetProperty(ref _fontFamily, value);
	}
	public float FontSize {
		get => _fontSize;
		set => Notifier.SetProperty(ref _fontSize, value);
	}
	/// <summary>
	/// A change to Weight also notifies IsBold, because IsBold is computed from Weight.
	/// </summary>
	public TextWeight Weight {
	    get => _weight;
	    set {
		    if (!Notifier.SetProperty(ref _weight, value, out var oldValue))
			    return;
		    OnPropertyChanged(nameof(IsBold));
		    OnPropertyChanged(nameof(Weight));
	    }
    }
	/// <summary>
	/// Any weight from SemiBold upward counts as bold. Setting IsBold writes only when the answer
	/// changes. For example, with SemiBold, setting IsBold to true leaves SemiBold in place, while
	/// setting it to false gives Normal.
	/// </summary>
	public bool IsBold {
		get => Weight >= TextWeight.SemiBold;
		set {
			if (value != IsBold)
				Weight = value ? TextWeight.Bold : TextWeight.Normal;
		}
	}
	public bool IsItalic {
		get => _isItalics;
		set => Notifier.SetProperty(ref _isItalics, value);
	}
	public bool IsUnderlined {
		get => _isUnderline;
		set => Notifier.SetProperty(ref _isUnderline, value);
	}
	public bool IsStrikeThrough {
		get => _isStrikethrough;
		set => Notifier.SetProperty(ref _isStrikethrough, value);
	}
	public TextAlign Alignment {
		get => _alignment;
		set {
			if (!Notifier.SetProperty(ref _alignment, value, out var oldValue))
				return;
			OnPropertyChanged(nameof(Alignment));
		}
	}
	/// <summary>
	/// This value is computed on each read from the weight and the italic flag and is never stored.
	/// </summary>
	public FontVariant FontVariant => Weight.ToFontVariant(IsItalic);
	public Options<string> FontFamilyOptions { get; } = [ ];
	public Options<float> FontSizeOptions { get; } = [ ];

	// State.
    private float _fontSize;
	private string _fontFamily = default!;
	private bool _isUnderline;
    private bool _isStrikethrough;
	private bool _isItalics;
	private TextWeight _weight;
	private TextAlign _alignment;
}
