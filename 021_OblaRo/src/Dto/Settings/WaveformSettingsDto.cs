using System.Xml.Serialization;

using OblaRo.Graphics;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings
{

    [XmlType("WaveformSettings")]
    public class WaveformSettingsDto : DataTransferObject<WaveformSettings>
    {
        /// <summary>
        /// Default constructor for serialization.
        /// </summary>
        public WaveformSettingsDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WaveformSettingsDto"/> class
        /// based on the specified <see cref="WaveformSettings"/>.
        /// </summary>
        public WaveformSettingsDto(WaveformSettings s)
        {
            // Brushes and strokes are stored as formatted strings, so the matching TryParse calls
            // in CopyTo must accept everything these Format calls produce, or the setting is
            // silently dropped on load.
            TopPeakFill = BrushFormat.Format(s.TopPeakFill);
            BottomPeakFill = BrushFormat.Format(s.BottomPeakFill);
            Background = BrushFormat.Format(s.Background);
            // Each scalar is wrapped in a ValueDto so CopyTo can tell a stored value from an
            // absent one and leave the destination's current value in place when the value is
            // absent.
            PeakWidth = Dto.Create<float>(s.PeakWidth);
            PeakGap = Dto.Create<float>(s.PeakGap);
            PeakHeightScale = Dto.Create<float>(s.PeakHeightScale);
            IgnoreDpiScaling = Dto.Create<bool>(s.IgnoreDpiScaling);
            PeakMagnitudeThreshold = Dto.Create<float>(s.PeakMagnitudeThreshold);
            Quality = Dto.Create<float>(s.Quality);
            Height = Dto.Create<float>(s.Height);
            AutoRangeMaxScale = Dto.Create<float>(s.AutoRangeMaxScale);
            IsAutoRangingEnabled = Dto.Create<bool>(s.IsAutoRangingEnabled);
            Overlay = BrushFormat.Format(s.Overlay);
            Border = BrushFormat.Format(s.Border);
            // BorderThickness and VerticalAlignment go through the same ValueDto wrapper, so their
            // types must be supported by Dto.Create and TryGetValue.
            BorderThickness = Dto.Create<Spatial.Thickness>(s.BorderThickness);
            VerticalAlignment = Dto.Create<WaveformAlignment>(s.VerticalAlignment);
            RulerHeight = Dto.Create<float>(s.RulerHeight);
            ShowZeroLine = Dto.Create<bool>(s.ShowZeroLine);
            ZeroLine = StrokeFormat.Format(s.ZeroLine);
            TickLine = StrokeFormat.Format(s.TickLine);
            MinorTickLine = StrokeFormat.Format(s.MinorTickLine);
        }

        /// <inheritdoc />
        public override void CopyTo(WaveformSettings destination, bool deepCopy = false)
        {
            // Every property is applied only when it parses or holds a value. A missing or
            // malformed attribute keeps whatever the destination already had, so a file with only
            // some properties set updates only those properties. Nothing here throws on bad input,
            // and each property is independent, so the order of the blocks does not matter.
            if (BrushFormat.TryParse(Overlay, out var overlay))
            {
                destination.Overlay = overlay;
            }
            if (BrushFormat.TryParse(Border, out var border))
            {
                destination.Border = border;
            }
            // TryGetValue is called on the ValueDto property itself. An element absent from the
            // XML must therefore still give a ValueDto that reports no value, rather than a
            // failure.
            if (BorderThickness.TryGetValue(out var borderThickness))
            {
                destination.BorderThickness = borderThickness;
            }
            if (VerticalAlignment.TryGetValue(out var verticalAlignment))
            {
                destination.VerticalAlignment = verticalAlignment;
            }
            if (RulerHeight.TryGetValue(out var rulerHeight))
            {
                destination.RulerHeight = rulerHeight;
            }
            if (ShowZeroLine.TryGetValue(out var showZeroLine))
            {
                destination.ShowZeroLine = showZeroLine;
            }
            if (PeakWidth.TryGetValue(out var peakWidth))
            {
                destination.PeakWidth = peakWidth;
            }
            if (PeakGap.TryGetValue(out var peakGap))
            {
                destination.PeakGap = peakGap;
            }
            if (IgnoreDpiScaling.TryGetValue(out var ignore))
            {
                destination.IgnoreDpiScaling = ignore;
            }
            if (PeakHeightScale.TryGetValue(out var scale))
            {
                destination.PeakHeightScale = scale;
            }
            if (PeakMagnitudeThreshold.TryGetValue(out var magnitude))
            {
                destination.PeakMagnitudeThreshold = magnitude;
            }
            if (Quality.TryGetValue(out var quality))
            {
                destination.Quality = quality;
            }
            if (Height.TryGetValue(out var height))
            {
                destination.Height = height;
            }
            // If this parse fails, an unreadable TopPeakFill string leaves the previous fill in
            // place instead of resetting it to a default.
            if (BrushFormat.TryParse(TopPeakFill, out var topPeakFill))
            {
                destination.TopPeakFill = topPeakFill;
            }
            if (BrushFormat.TryParse(BottomPeakFill, out var bottomPeakFill))
            {
                destination.BottomPeakFill = bottomPeakFill;
            }
            if (BrushFormat.TryParse(Background, out var background))
            {
                destination.Background = background;
            }
            if (AutoRangeMaxScale.TryGetValue(out var autoRangeMaxScale))
            {
                destination.AutoRangeMaxScale = autoRangeMaxScale;
            }
            if (IsAutoRangingEnabled.TryGetValue(out var isAutoRangingEnabled))
            {
                destination.IsAutoRangingEnabled = isAutoRangingEnabled;
            }
            // Stroke strings are read by StrokeFormat, not BrushFormat, matching how the
            // constructor wrote them.
            if (StrokeFormat.TryParse(ZeroLine, out var zeroLine))
            {
                destination.ZeroLine = zeroLine;
            }
            if (StrokeFormat.TryParse(TickLine, out var tickLine))
            {
                destination.TickLine = tickLine;
            }
            if (StrokeFormat.TryParse(MinorTickLine, out var minorTickLine))
            {
                destination.MinorTickLine = minorTickLine;
            }
        }

        /// <summary>
        /// Gets the top waveform peak fill as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? TopPeakFill { get; set; }

        /// <summary>
        /// Gets the bottom waveform peak fill as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? BottomPeakFill { get; set; }

        /// <summary>
        /// Gets the background brush as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? Background { get; set; }

        /// <summary>
        /// Gets the overlay brush as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? Overlay { get; set; }

        /// <summary>
        /// Gets the border brush as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? Border { get; set; }

        /// <summary>
        /// Gets the zero line stroke as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? ZeroLine { get; set; }

        /// <summary>
        /// Gets the major tick line stroke as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? TickLine { get; set; }

        /// <summary>
        /// Gets the minor tick line stroke as a serialized string.
        /// </summary>
        [XmlAttribute]
        public string? MinorTickLine { get; set; }

        /// <summary>
        /// Gets the width of the peaks in logical units.
        /// </summary>
        public ValueDto<float> PeakWidth { get; set; }

        /// <summary>
        /// Gets the gap between the peaks in logical units.
        /// </summary>
        public ValueDto<float> PeakGap { get; set; }

        /// <summary>
        /// Gets the scale factor applied to peak heights.
        /// </summary>
        public ValueDto<float> PeakHeightScale { get; set; }

        /// <summary>
        /// Gets whether to show a thin horizontal line at 0 (silence).
        /// </summary>
        public ValueDto<bool> ShowZeroLine { get; set; }

        /// <summary>
        /// Gets whether to ignore logical DPI when scaling for a high-resolution display.
        /// </summary>
        public ValueDto<bool> IgnoreDpiScaling { get; set; }

        /// <summary>
        /// Gets the threshold below which no peaks are rendered.
        /// </summary>
        public ValueDto<float> PeakMagnitudeThreshold { get; set; }

        /// <summary>
        /// Gets the number of columns to generate for waveform.
        /// </summary>
        public ValueDto<float> Quality { get; set; }

        /// <summary>
        /// Gets the height of the canvas in logical units.
        /// </summary>
        public ValueDto<float> Height { get; set; }

        /// <summary>
        /// Gets whether the canvas is hidden.
        /// </summary>
        public ValueDto<bool> IsHidden { get; set; }

        /// <summary>
        /// Gets the maximum upper bound in percentage during auto-ranging.
        /// </summary>
        public ValueDto<float> AutoRangeMaxScale { get; set; }

        /// <summary>
        /// Gets whether auto-ranging is enabled.
        /// </summary>
        public ValueDto<bool> IsAutoRangingEnabled { get; set; }

        /// <summary>
        /// Gets the border thickness in logical units.
        /// </summary>
        public ValueDto<Spatial.Thickness> BorderThickness { get; set; }

        /// <summary>
        /// Gets the vertical alignment of the waveform peaks within the viewport.
        /// </summary>
        public ValueDto<WaveformAlignment> VerticalAlignment { get; set; }

        /// <summary>
        /// Gets the height of the ruler.
        /// </summary>
        public ValueDto<float> RulerHeight { get; set; }
    }
}
