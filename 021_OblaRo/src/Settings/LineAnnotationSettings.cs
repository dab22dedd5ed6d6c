/*
 * Settings for line and arrow annotations, built on the stroked settings, adding rounded corners,
 * an arrowhead and an arrow style. SetDefaults swaps the inherited stroke-thickness choices for a
 * 21-entry list that runs from 0.25 to 100. It also builds two arrow-style options. One CopyTo
 * overload copies these fields to another settings object only when that object is also a
 * LineAnnotationSettings. The other overload applies them to a live annotation's shape and stroke.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using LineDecoration = OblaRo.Graphics.LineDecoration;
using LineDecorations = OblaRo.Graphics.LineDecorations;

namespace OblaRo.Settings;

public class LineAnnotationSettings : StrokedAnnotationSettings
{
	public override void SetDefaults()
	{
		base.SetDefaults();
		// This clears the default mark on the first inherited option before the list is replaced.
		// It requires base.SetDefaults to have left at least one entry at index 0.
		StrokeThicknessOptions[0].IsDefault = false;
		// Each option writes its value to StrokeThickness and reports selected through
		// IsEquivalent rather than ==. A thickness such as 2.5, which is not in the list, matches
		// none of them.
		StrokeThicknessOptions.SetItems([
			new Option<float>(0.25f, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(0.75f, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(1, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(2, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(3, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(4, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(5, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(6, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(7, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(8, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(9, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(10, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(12, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(14, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(16, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(18, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(20, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(40, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(60, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(80, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v)),
			new Option<float>(100, v => StrokeThickness = v, v => StrokeThickness.IsEquivalent(v))
		]);
				
		
		// The first style fills only the first decoration slot with a default arrowhead, and the
		// second fills both slots. Applying a null value falls back to LineDecorations.None, and
		// selection compares with ==.
		ArrowStyleOptions.SetItems([ new Option<LineDecorations>("Single Arrowhead", new LineDecorations(LineDecoration.Arrowhead.Default, null), v => ArrowStyle = v ?? LineDecorations.None, v => ArrowStyle == v),
									 new Option<LineDecorations>("Double-headed Arrow", new LineDecorations(LineDecoration.Arrowhead.Default, LineDecoration.Arrowhead.Default), v => ArrowStyle = v ?? LineDecorations.None, v => ArrowStyle == v) ]);
		// The single-arrowhead style becomes the default, so the field initializer's None holds
		// only until SetDefaults runs.
		ArrowStyle = ArrowStyleOptions[0].Value;
		
		Arrowhead = Arrowhead.Default;
		// A thickness of 2 is one of the listed options, so it shows as selected.
		StrokeThickness = 2;
		UseRoundedCorners = true;
	}

	/// <summary>
	/// The base fields are copied for any destination, while the line-specific fields are copied
	/// only when the types match.
	/// </summary>
	public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);
		if (destination is LineAnnotationSettings lineAnnotationSettings)
		{
			lineAnnotationSettings.UseRoundedCorners = UseRoundedCorners;
			lineAnnotationSettings.Arrowhead = Arrowhead;
			lineAnnotationSettings.ArrowStyle = ArrowStyle;
		}
	}
	
	/// <summary>
	/// Applies these settings to a live annotation. The arrowhead is set only on Arrow shapes, and
	/// the joint style only when a stroke exists: round corners use Rounded, otherwise Angled.
	/// </summary>
	public override void CopyTo(Annotation destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);

		if (destination.Shape is Arrow arrow)
			arrow.Arrowhead = Arrowhead;

		if (destination.GetStroke() is { } stroke)
			stroke.JointStyle = UseRoundedCorners ? StrokeJointStyle.Rounded : StrokeJointStyle.Angled;
	}

	public bool UseRoundedCorners { get => _useRoundedCorners; set => Notifier.SetProperty(ref _useRoundedCorners, value); }

	public Arrowhead Arrowhead { get => _arrowhead; set => Notifier.SetProperty(ref _arrowhead, value); }
	
	public LineDecorations ArrowStyle { get => _arrowStyle; set => Notifier.SetProperty(ref _arrowStyle, value); }

	public Options<LineDecorations> ArrowStyleOptions { get; } = new Options<LineDecorations>();

	bool _useRoundedCorners;
	Arrowhead _arrowhead;
	LineDecorations _arrowStyle = LineDecorations.None;
}
