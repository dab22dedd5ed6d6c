/*
 * Converts scrolling-text settings, shapes, stamps, strokes and styles into serializable transfer
 * objects and writes them back onto live objects. Each constructor that takes a live object
 * snapshots its values into ValueDto, BrushDto, StrokeDto or StyleDto wrappers. The matching
 * CopyTo writes back only the wrapped values whose TryGetValue or TryCreate succeeds, so anything
 * the data lacks keeps the destination's current value. The wrappers nest:
 * ScrollingTextSettingsDto holds StyleDto and BrushDto, and StyleDto holds BrushDto and StrokeDto,
 * so copying settings back walks down through styles, strokes and brushes. The parameterless
 * constructors are what XmlSerializer uses to build these types while reading.
 */
using System.Linq;
using OblaRo.Extensions;

namespace OblaRo.Dto
{
    [System.Xml.Serialization.XmlType("ScrollingTextSettings")]
    public class ScrollingTextSettingsDto : DataTransferObject<OblaRo.Settings.ScrollingTextSettings>
    {
        public ScrollingTextSettingsDto() { }

        public ScrollingTextSettingsDto(OblaRo.Settings.ScrollingTextSettings s)
        {
            // TimeSpans are stored as their total seconds in a double, so a 1.5-second transition
            // is saved as 1.5 and CopyTo rebuilds it with TimeSpan.FromSeconds.
            LineTransitionDuration = OblaRo.Dto.Dto.Create(s.LineTransitionDuration.TotalSeconds);
            LineTransitionOffset = OblaRo.Dto.Dto.Create(s.LineTransitionOffset.TotalSeconds);
            UseSmoothScrolling = OblaRo.Dto.Dto.Create(s.UseSmoothScrolling);
            IsVisible = OblaRo.Dto.Dto.Create(s.IsVisible);
            IncludePageLines = OblaRo.Dto.Dto.Create(s.IncludePageLines);
            LineSpacing = OblaRo.Dto.Dto.Create(s.LineSpacing);
            LineCount = OblaRo.Dto.Dto.Create(s.LineCount);
            EmphasizedLineCount = OblaRo.Dto.Dto.Create(s.EmphasizedLineCount);
            Padding = OblaRo.Dto.Dto.Create(s.Padding);
            // Both text styles are always wrapped. The two background fills are guarded because
            // either may be null, and a null fill stays null here rather than being passed to the
            // BrushDto constructor.
            TextStyle = new(s.TextStyle);
            EmphasizedTextStyle = new(s.EmphasizedTextStyle);
            BackgroundFill = s.BackgroundFill is null ? null : new(s.BackgroundFill);
            EmphasizedBackgroundFill = s.EmphasizedBackgroundFill is null ? null : new(s.EmphasizedBackgroundFill);
            ShowAdjacentDesignationText = OblaRo.Dto.Dto.Create(s.ShowAdjacentDesignationText);
            PageLineGapWidth = OblaRo.Dto.Dto.Create(s.PageLineGapWidth);
            UseHighlighterColor = OblaRo.Dto.Dto.Create(s.UseHighlighterColor);
            ScrollingTextStepSize = OblaRo.Dto.Dto.Create(s.ScrollingTextStepSize);
            SpeakerOutdent = OblaRo.Dto.Dto.Create(s.SpeakerOutdent);
        }

        public OblaRo.Dto.BrushDto EmphasizedBackgroundFill { get; set; }

        public OblaRo.Dto.BrushDto BackgroundFill { get; set; }

        public OblaRo.Dto.StyleDto EmphasizedTextStyle { get; set; }

        public OblaRo.Dto.StyleDto TextStyle { get; set; }

        public OblaRo.Dto.StyleDto MaskStyle { get; set; }

        public OblaRo.Dto.ValueDto<OblaRo.Spatial.Thickness> Padding { get; set; }

        public OblaRo.Dto.ValueDto<double> LineTransitionDuration { get; set; }

        public OblaRo.Dto.ValueDto<double> LineTransitionOffset { get; set; }

        public OblaRo.Dto.ValueDto<float> LineSpacing { get; set; }

        public OblaRo.Dto.ValueDto<int> LineCount { get; set; }

        public OblaRo.Dto.ValueDto<int> EmphasizedLineCount { get; set; }

        public OblaRo.Dto.ValueDto<bool> UseSmoothScrolling { get; set; }

        public OblaRo.Dto.ValueDto<bool> IsVisible { get; set; }

        public OblaRo.Dto.ValueDto<bool> UseHighlighterColor { get; set; }

        public OblaRo.Dto.ValueDto<bool> IncludePageLines { get; set; }

        public OblaRo.Dto.ValueDto<bool> ShowAdjacentDesignationText { get; set; }

        public OblaRo.Dto.ValueDto<float> ScrollingTextStepSize { get; set; }

        public OblaRo.Dto.ValueDto<float> PageLineGapWidth { get; set; }

        public OblaRo.Dto.ValueDto<float> SpeakerOutdent { get; set; }

        /// <summary>
        /// Scalar settings are assigned only when their wrapper yields a value. The two text styles
        /// are not replaced: their values are copied into the destination's existing TextStyle and
        /// EmphasizedTextStyle objects, so the destination must already hold those instances.
        /// </summary>
        public override void CopyTo(OblaRo.Settings.ScrollingTextSettings destination, bool deepCopy = false)
        {
            if (SpeakerOutdent.TryGetValue(out var outdent)) destination.SpeakerOutdent = outdent;
            if (UseHighlighterColor.TryGetValue(out var useHighlighterColor)) destination.UseHighlighterColor = useHighlighterColor;
            if (PageLineGapWidth.TryGetValue(out var pageLineGapWidth)) destination.PageLineGapWidth = pageLineGapWidth;
            if (Padding.TryGetValue(out var padding)) destination.Padding = padding;
            if (ShowAdjacentDesignationText.TryGetValue(out var showAdjacentText)) destination.ShowAdjacentDesignationText = showAdjacentText;
            // This reverses the seconds conversion from the constructor, so a stored 0.25 becomes
            // a 250-millisecond TimeSpan.
            if (LineTransitionDuration.TryGetValue(out var lineTransitionDuration)) destination.LineTransitionDuration = System.TimeSpan.FromSeconds(lineTransitionDuration);
            if (LineTransitionOffset.TryGetValue(out var lineTransitionOffset)) destination.LineTransitionOffset = System.TimeSpan.FromSeconds(lineTransitionOffset);
            if (LineSpacing.TryGetValue(out var lineSpacing)) destination.LineSpacing = lineSpacing;
            if (LineCount.TryGetValue(out var lineCount)) destination.LineCount = lineCount;
            if (EmphasizedLineCount.TryGetValue(out var emphasizedLineCount)) destination.EmphasizedLineCount = emphasizedLineCount;
            if (IsVisible.TryGetValue(out var isVisible)) destination.IsVisible = isVisible;
            if (UseSmoothScrolling.TryGetValue(out var useSmoothScrolling)) destination.UseSmoothScrolling = useSmoothScrolling;
            if (IncludePageLines.TryGetValue(out var includePageLines)) destination.IncludePageLines = includePageLines;
            if (BackgroundFill.TryCreate(out var backgroundFill)) destination.BackgroundFill = backgroundFill;
            if (EmphasizedBackgroundFill.TryCreate(out var emphasizedBackgroundFill)) destination.EmphasizedBackgroundFill = emphasizedBackgroundFill;
            if (ScrollingTextStepSize.TryGetValue(out var scrollingTextStepSize)) destination.ScrollingTextStepSize = scrollingTextStepSize;
            // The null-conditional call means that when a style is absent from the data, the
            // destination's style object is left exactly as it was.
            TextStyle?.CopyTo(destination.TextStyle);
            EmphasizedTextStyle?.CopyTo(destination.EmphasizedTextStyle);
        }
    }
}

namespace OblaRo.Dto
{
    /// <summary>
    /// Stores shape geometry as one text Path, plus a corner radius for rectangles and a view box
    /// for Svg shapes.
    /// </summary>
    public class ShapeDto : OblaRo.Dto.CreateableDto<OblaRo.Drawing.Shapes.Shape>
    {
        public ShapeDto() { }

        public ShapeDto(OblaRo.Drawing.Shapes.Shape shape) : base(shape)
        {
            if (shape is OblaRo.Drawing.Shapes.Rectangle r)
            {
                // The corner radius is recorded only when it is non-empty, so plain rectangles
                // leave CornerRadius unset and CopyTo keeps the destination's radius.
                if (!r.CornerRadius.IsEmpty)
                {
                    CornerRadius = OblaRo.Dto.Dto.Create(r.CornerRadius);
                }
            }

            // An Svg shape keeps its raw path data and its bounds as ViewBox. Any other shape is
            // flattened into space-separated "x,y" pairs in invariant culture with at most three
            // decimals, so the points (1.5, 2) and (3.14159, 0) become "1.5,2 3.142,0".
            if (shape is OblaRo.Drawing.Shapes.Svg s)
            {
                ViewBox = Dto.Create(s.Bounds);
                Path = s.Data;
            }
            else Path = string.Join(" ", shape.Points.Select((p, i) => p.X.ToStringInvariant("0.###") + "," + p.Y.ToStringInvariant("0.###")));
        }

        public string Path { get; set; }

        public OblaRo.Dto.ValueDto<OblaRo.Spatial.Size> CornerRadius { get; set; }

        public OblaRo.Dto.ValueDto<OblaRo.Spatial.Extent> ViewBox { get; set; } // only used for svgs

        public override void CopyTo(OblaRo.Drawing.Shapes.Shape destination, bool deepCopy = false)
        {
            // Every shape first tries to read Path as a point list, including Svg shapes. Points
            // are set only when parsing succeeds, so text that is not a point list leaves the
            // destination's points untouched.
            if (OblaRo.Spatial.Point.TryParseEach(Path, out var points))
            {
                destination.SetPoints(points);
            }

            if (destination is OblaRo.Drawing.Shapes.Rectangle r)
            {
                if (CornerRadius.TryGetValue(out var corner))
                {
                    r.CornerRadius = corner;
                }
            }

            if (destination is OblaRo.Drawing.Shapes.Svg s)
            {
                // An Svg always receives the Path text as its data. The ViewBox extent, named
                // interpolation here, then supplies only its Bounds to SetBounds.
                s.Data = Path;
                if (ViewBox.TryGetValue(out var interpolation))
                {
                    s.SetBounds(interpolation.Bounds);
                }
            }
        }

        public override System.Type GetAssociatedType()
        {
            // The stored Type is changed in place before the base class resolves it, so older data
            // naming "TextShape" resolves to TextBoundary, and the DTO keeps the new name
            // afterwards.
            if (this.Type == "TextShape")
            { // for backwards compatability
                this.Type = nameof(OblaRo.Drawing.Shapes.TextBoundary);
            }
            return base.GetAssociatedType();
        }
    }
}

namespace OblaRo.Dto
{
    [System.Xml.Serialization.XmlType("Stamp")]
    public class StampDto : OblaRo.Dto.CreateableDto<OblaRo.Drawing.Stamp>
    {
        public StampDto() { }

        public StampDto(OblaRo.Drawing.Stamp s)
        {
            Data = s.Data;
            // The fill is wrapped through Dto.Create. CopyTo replaces the destination fill only
            // when that wrapper can create a brush.
            Fill = Dto.Create(s.Fill);
        }

        public string Data { get; set; }

        public OblaRo.Dto.BrushDto Fill { get; set; }

        public override void CopyTo(OblaRo.Drawing.Stamp destination, bool deepCopy = false)
        {
            // Data is assigned unconditionally, so a stamp read without Data gets that missing
            // value written over its current data.
            destination.Data = this.Data;
            if (this.Fill.TryCreate(out var myFill))
            {
                destination.Fill = myFill;
            }
        }
    }
}

namespace OblaRo.Dto
{
    [System.Xml.Serialization.XmlType("Stroke")]
    public class StrokeDto : OblaRo.Dto.CreateableDto<OblaRo.Drawing.Stroke>
    {
        public StrokeDto() { }

        public StrokeDto(OblaRo.Drawing.Stroke s) : base(s)
        {
            this.Brush = new OblaRo.Dto.BrushDto(s.Brush);
            // The joint style is a plain enum rather than a ValueDto, so CopyTo always writes it.
            // An object built by the parameterless constructor that never had Style assigned
            // therefore applies the enum's default.
            this.Style = s.JointStyle;
            this.Thickness = OblaRo.Dto.Dto.Create(s.Thickness);
            this.Type = null; // backwards compatibility
        }

        public OblaRo.Dto.BrushDto Brush { get; set; }

        public OblaRo.Drawing.StrokeJointStyle Style { get; set; }

        public OblaRo.Dto.ValueDto<float> Thickness { get; set; }

        public override void CopyTo(OblaRo.Drawing.Stroke destination, bool deepCopy = false)
        {
            if (this.Brush.TryCreate(out var myBrush))
            {
                destination.Brush = myBrush;
            }
            destination.JointStyle = this.Style;
            // Thickness is applied only when the wrapper carries a value; otherwise the
            // destination keeps its current thickness.
            if (this.Thickness.TryGetValue(out var myThickness))
            {
                destination.Thickness = myThickness;
            }
        }
    }
}

namespace OblaRo.Dto
{
    public class StyleDto : OblaRo.Dto.CreateableDto<OblaRo.Drawing.Style>
    {
        public StyleDto() : base("Style") { }

        public StyleDto(OblaRo.Drawing.Style style) : base(style, "Style")
        {
            // The type checks are independent rather than else-if, so a style that is filled,
            // stroked and text at the same time has all three parts captured.
            if (style is OblaRo.Drawing.FilledStyle filled)
            {
                if (filled.Fill is OblaRo.Drawing.Brush fill)
                {
                    this.Fill = new OblaRo.Dto.BrushDto(fill);
                }
            }

            if (style is OblaRo.Drawing.StrokedStyle stroked)
            {
                if (stroked.Stroke is OblaRo.Drawing.Stroke stroke)
                {
                    this.Stroke = new OblaRo.Dto.StrokeDto(stroke);
                }
            }

            if (style is OblaRo.Drawing.TextStyle text)
            {
                this.FontFamily = Dto.Create(text.Format.FontFamily, false);
                this.FontSize = Dto.Create(text.Format.FontSize);
                this.Weight = Dto.Create(text.Format.Weight);
                this.IsItalicized = Dto.Create(text.Format.IsItalic);
                this.IsStrikeThrough = Dto.Create(text.Format.IsStrikeThrough);
                this.IsUnderlined = Dto.Create(text.Format.IsUnderlined);
                this.Alignment = Dto.Create(text.Format.Alignment);
            }

            // Opacity is recorded only below 1, and BlendMode only when it is not Normal. A fully
            // opaque style with a Normal blend mode leaves both unset, so CopyTo then keeps the
            // destination's own opacity and blend mode.
            if (style.Opacity < 1f)
            {
                this.Opacity = Dto.Create(style.Opacity);
            }
            this.BlendMode = style.BlendMode != OblaRo.Drawing.BlendMode.Normal ? Dto.Create(style.BlendMode) : null;
        }

        public ValueDto<float> Opacity { get; set; }

        public ValueDto<OblaRo.Drawing.BlendMode> BlendMode { get; set; }

        // filled

        public BrushDto Fill { get; set; }

        // stroked

        public StrokeDto Stroke { get; set; }

        // text

        public StringDto FontFamily { get; set; }

        public ValueDto<float> FontSize { get; set; }

        public ValueDto<bool> IsItalicized { get; set; }

        public ValueDto<bool> IsStrikeThrough { get; set; }

        public ValueDto<bool> IsUnderlined { get; set; }

        public ValueDto<OblaRo.Drawing.TextWeight> Weight { get; set; }

        public ValueDto<OblaRo.Drawing.TextAlign> Alignment { get; set; }

        /// <summary>
        /// The constructor never sets IsBold. CopyTo reads it only from older data that has no
        /// Weight.
        /// </summary>
        public ValueDto<bool> IsBold { get; set; } // backwards compatibility

        public override void CopyTo(OblaRo.Drawing.Style destination, bool deepCopy = false)
        {
            // A fill is applied only when the destination can hold one and the DTO can create a
            // brush; a stroke follows the same rule below.
            if (destination is OblaRo.Drawing.FilledStyle filled && this.Fill.TryCreate(out var fill))
            {
                filled.Fill = fill;
            }

            if (destination is OblaRo.Drawing.StrokedStyle stroked && this.Stroke.TryCreate(out var stroke))
            {
                stroked.Stroke = stroke;
            }

            if (destination is OblaRo.Drawing.TextStyle text)
            {
                if (this.FontFamily.TryGetValue(out var fontFamily))
                {
                    text.Format.FontFamily = fontFamily;
                }

                if (this.FontSize.TryGetValue(out var fontSize))
                {
                    text.Format.FontSize = fontSize;
                }

                // Weight takes precedence over the legacy flag. Only when Weight has no value does
                // IsBold decide: true maps to Bold and false to Normal, so older data can produce
                // no other weight.
                if (this.Weight.TryGetValue(out var weight))
                {
                    text.Format.Weight = weight;
                }
                else if (IsBold.TryGetValue(out var isBold)) // backwards compatibility
                {
                    text.Format.Weight = isBold ? OblaRo.Drawing.TextWeight.Bold : OblaRo.Drawing.TextWeight.Normal;
                }

                if (this.IsItalicized.TryGetValue(out var isItalic))
                {
                    text.Format.IsItalic = isItalic;
                }

                if (this.IsStrikeThrough.TryGetValue(out var isStrikeThrough))
                {
                    text.Format.IsStrikeThrough = isStrikeThrough;
                }

                if (this.IsUnderlined.TryGetValue(out var isUnderlined))
                {
                    text.Format.IsUnderlined = isUnderlined;
                }

                if (this.Alignment.TryGetValue(out var alignment))
                {
                    text.Format.Alignment = alignment;
                }
            }

            // Opacity and blend mode apply to every kind of style, outside the filled, stroked and
            // text checks.
            if (this.Opacity.TryGetValue(out var opacity))
            {
                destination.Opacity = opacity;
            }
            if (this.BlendMode.TryGetValue(out var blendMode))
            {
                destination.BlendMode = blendMode;
            }
        }
    }
}
