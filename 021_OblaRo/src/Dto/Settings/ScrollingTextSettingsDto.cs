/*
 * Converts scrolling text settings to and from an XML-serializable form. The constructor snapshots
 * every setting from a live ScrollingTextSettings, wrapping plain values in ValueDto and styles
 * and fills in their own DTOs. CopyTo later pushes them back onto an existing settings object.
 * Only entries that hold a value are written back, so a document missing an element leaves that
 * setting as it was on the destination.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Dto.Drawing;
using OblaRo.Settings;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto.Settings;

[XmlType("ScrollingTextSettings")]
public class ScrollingTextSettingsDto : DataTransferObject<ScrollingTextSettings>
{
	public ScrollingTextSettingsDto() { }

	public ScrollingTextSettingsDto(ScrollingTextSettings s)
	{
		// TimeSpans are stored as seconds in a double, so a 1.5 s duration becomes 1.5, and CopyTo
		// turns it back with TimeSpan.FromSeconds.
		LineTransitionDuration = Create(s.LineTransitionDuration.TotalSeconds);
		LineTransitionOffset = Create(s.LineTransitionOffset.TotalSeconds);
		UseSmoothScrolling = Create(s.UseSmoothScrolling);
		IsVisible = Create(s.IsVisible);
		IncludePageLines = Create(s.IncludePageLines);
		LineSpacing = Create(s.LineSpacing);
		LineCount = Create(s.LineCount);
		EmphasizedLineCount = Create(s.EmphasizedLineCount);
		Padding = Create(s.Padding);
		TextStyle = new StyleDto(s.TextStyle);
		EmphasizedTextStyle = new StyleDto(s.EmphasizedTextStyle);
		// An absent fill stays null instead of becoming an empty BrushDto, which keeps "no fill"
		// distinct from a set fill.
		BackgroundFill = s.BackgroundFill is null ? null : new BrushDto(s.BackgroundFill);
		EmphasizedBackgroundFill = s.EmphasizedBackgroundFill is null ? null : new BrushDto(s.EmphasizedBackgroundFill);
		ShowAdjacentDesignationText = Create(s.ShowAdjacentDesignationText);
		Position = Create(s.Position);
		PageLineGapWidth = Create(s.PageLineGapWidth);
		UseHighlighterColor = Create(s.UseHighlighterColor);
		ScrollingTextStepSize = Create(s.ScrollingTextStepSize);
		SpeakerOutdent = Create(s.SpeakerOutdent);
	}

	public override void CopyTo(ScrollingTextSettings destination, bool deepCopy = false)
	{
		if (SpeakerOutdent.TryGetValue(out var outdent))
			destination.SpeakerOutdent = outdent;
		if (UseHighlighterColor.TryGetValue(out var h))
			destination.UseHighlighterColor = h;
		if (PageLineGapWidth.TryGetValue(out var e))
			destination.PageLineGapWidth = e;
		if (Padding.TryGetValue(out var t))
			destination.Padding = t;
		if (ShowAdjacentDesignationText.TryGetValue(out var visible))
			destination.ShowAdjacentDesignationText = visible;
		if (Position.TryGetValue(out var y))
			destination.Position = y;
		if (LineTransitionDuration.TryGetValue(out var tt))
			destination.LineTransitionDuration = TimeSpan.FromSeconds(tt);
		if (LineTransitionOffset.TryGetValue(out var to))
			destination.LineTransitionOffset = TimeSpan.FromSeconds(to);
		if (LineSpacing.TryGetValue(out var ls))
			destination.LineSpacing = ls;
		if (LineCount.TryGetValue(out var l))
			destination.LineCount = l;
		if (EmphasizedLineCount.TryGetValue(out var ee))
			destination.EmphasizedLineCount = ee;
		if (IsVisible.TryGetValue(out var n))
			destination.IsVisible = n;
		if (UseSmoothScrolling.TryGetValue(out var un))
			destination.UseSmoothScrolling = un;
		if (IncludePageLines.TryGetValue(out var ipl))
			destination.IncludePageLines = ipl;
		// Fills go through TryCreate, which builds a brush object rather than unwrapping a plain
		// value; when it fails, the destination keeps its existing fill.
		if (BackgroundFill.TryCreate(out var bf))
			destination.BackgroundFill = bf;
		if (EmphasizedBackgroundFill.TryCreate(out var ebf))
			destination.EmphasizedBackgroundFill = ebf;
		if (ScrollingTextStepSize.TryGetValue(out var sts))
			destination.ScrollingTextStepSize = sts;

		// Styles are copied into the destination's existing style objects rather than replacing
		// them. A null style, as when the element was absent from the XML, leaves the current
		// style untouched.
		if (TextStyle is not null)
			TextStyle.CopyTo(destination.TextStyle);
		if (EmphasizedTextStyle is not null)
			EmphasizedTextStyle.CopyTo(destination.EmphasizedTextStyle);
	}

	/// <summary>
	/// Nullable DTO properties are null when the XML lacks them, and each ValueDto wraps a
	/// primitive so that an absent value can be told apart from a default one through TryGetValue.
	/// </summary>
	public BrushDto? EmphasizedBackgroundFill { get; set; }
	public BrushDto? BackgroundFill { get; set; }
	public StyleDto? EmphasizedTextStyle { get; set; }
	public StyleDto? TextStyle { get; set; }
	public StyleDto? MaskStyle { get; set; }
	public ValueDto<Thickness> Padding { get; set; }
	public ValueDto<double> LineTransitionDuration { get; set; }
	public ValueDto<double> LineTransitionOffset { get; set; }
	public ValueDto<float> LineSpacing { get; set; }
	public ValueDto<int> LineCount { get; set; }
	public ValueDto<int> EmphasizedLineCount { get; set; }
	public ValueDto<bool> UseSmoothScrolling { get; set; }
	public ValueDto<bool> IsVisible { get; set; }
	public ValueDto<bool> UseHighlighterColor { get; set; }
	public ValueDto<bool> IncludePageLines { get; set; }
	public ValueDto<bool> ShowAdjacentDesignationText {  get; set; }
	public ValueDto<ScrollingTextPosition> Position { get; set; }
	public ValueDto<float> ScrollingTextStepSize { get; set; }
	public ValueDto<float> PageLineGapWidth { get; set; }
	public ValueDto<float> SpeakerOutdent { get; set; }
}
