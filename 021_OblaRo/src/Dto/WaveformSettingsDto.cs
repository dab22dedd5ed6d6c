/*
 * Serializable snapshot of waveform display settings: peak fills and sizing, background, overlay,
 * border, zero and tick lines, auto-ranging and visibility. The constructor wraps each scalar in a
 * ValueDto and turns each brush or stroke into a nested DTO, or leaves it null when the source has
 * none. CopyTo restores the settings one by one, and each assignment is guarded by TryGetValue or
 * TryCreate. A partial or older document therefore updates only the settings it can supply and
 * leaves the rest of the destination as it was.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Settings;
using OblaRo.Spatial;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto
{
    [XmlType("WaveformSettings")]
    public class WaveformSettingsDto : DataTransferObject<WaveformSettings>
    {
        public WaveformSettingsDto()
        {
        }

        public WaveformSettingsDto(WaveformSettings s)
        {
            // A null brush or stroke on the source stays a null DTO; no empty DTO is created.
            this.TopPeakFill = s.TopPeakFill != null ? new BrushDto(s.TopPeakFill) : null;
            this.BottomPeakFill = s.BottomPeakFill != null ? new BrushDto(s.BottomPeakFill) : null;
            this.Background = s.Background != null ? new BrushDto(s.Background) : null;
            this.PeakWidth = Create(s.PeakWidth);
            this.PeakGap = Create(s.PeakGap);
            this.PeakHeightScale = Create(s.PeakHeightScale);
            this.IgnoreDpiScaling = Create(s.IgnoreDpiScaling);
            this.PeakMagnitudeThreshold = Create(s.PeakMagnitudeThreshold);
            this.Quality = Create(s.Quality);
            this.Height = Create(s.Height);
            this.IsHidden = Create(s.IsHidden);
            this.AutoRangeMaxScale = Create(s.AutoRangeMaxScale);
            this.IsAutoRangingEnabled = Create(s.IsAutoRangingEnabled);
            // Overlay and Border are captured as brushes, like the peak fills and Background.
            this.Overlay = s.Overlay != null ? new BrushDto(s.Overlay) : null;
            this.Border = s.Border != null ? new BrushDto(s.Border) : null;
            this.BorderThickness = Create(s.BorderThickness);
            // ZeroLine and TickLine are strokes, so they use StrokeDto rather than BrushDto.
            this.ZeroLine = s.ZeroLine != null ? new StrokeDto(s.ZeroLine) : null;
            this.TickLine = s.TickLine != null ? new StrokeDto(s.TickLine) : null;
        }
        
        /// <summary>
        /// Each setting is handled independently, and none of the assignments reads another
        /// setting. A failed TryGetValue or TryCreate for one setting does not stop the others from
        /// being applied.
        /// </summary>
        public override void CopyTo(WaveformSettings destination, bool deepCopy = false)
        {
            if (Overlay.TryCreate(out var overlay))
            {
                destination.Overlay = overlay;
            }

            if (Border.TryCreate(out var border))
            {
                destination.Border = border;
            }

            // Thickness is carried as a single value, so all sides of the border come from one
            // ValueDto.
            if (BorderThickness.TryGetValue(out var borderThickness))
            {
                destination.BorderThickness = borderThickness;
            }

            if (PeakWidth.TryGetValue(out var peakWidth))
            {
                destination.PeakWidth = peakWidth;
            }

            if (PeakGap.TryGetValue(out var peakGap))
            {
                destination.PeakGap = peakGap;
            }

            if (IgnoreDpiScaling.TryGetValue(out var ignoreDpiScaling))
            {
                destination.IgnoreDpiScaling = ignoreDpiScaling;
            }

            if (PeakHeightScale.TryGetValue(out var peakHeightScale))
            {
                destination.PeakHeightScale = peakHeightScale;
            }

            if (PeakMagnitudeThreshold.TryGetValue(out var peakMagnitudeThreshold))
            {
                destination.PeakMagnitudeThreshold = peakMagnitudeThreshold;
            }

            if (Quality.TryGetValue(out var quality))
            {
                destination.Quality = quality;
            }

            if (Height.TryGetValue(out var height))
            {
                destination.Height = height;
            }

            if (IsHidden.TryGetValue(out var isHidden))
            {
                destination.IsHidden = isHidden;
            }

            // Brushes are assigned from what TryCreate yields, which replaces the destination's
            // brush object rather than editing it in place.
            if (TopPeakFill.TryCreate(out var topPeakFill))
            {
                destination.TopPeakFill = topPeakFill;
            }

            if (BottomPeakFill.TryCreate(out var bottomPeakFill))
            {
                destination.BottomPeakFill = bottomPeakFill;
            }

            if (Background.TryCreate(out var background))
            {
                destination.Background = background;
            }

            // The auto-range maximum scale and the auto-ranging switch are restored separately, so
            // either can be present without the other.
            if (AutoRangeMaxScale.TryGetValue(out var autoRangeMaxScale))
            {
                destination.AutoRangeMaxScale = autoRangeMaxScale;
            }

            if (IsAutoRangingEnabled.TryGetValue(out var isAutoRangingEnabled))
            {
                destination.IsAutoRangingEnabled = isAutoRangingEnabled;
            }

            // The zero and tick lines are restored last and replace the destination's strokes only
            // when a StrokeDto can be created.
            if (ZeroLine.TryCreate(out var zeroLine))
            {
                destination.ZeroLine = zeroLine;
            }

            if (TickLine.TryCreate(out var tickLine))
            {
                destination.TickLine = tickLine;
            }
        }
        
        public BrushDto? TopPeakFill { get; set; }

        public BrushDto? BottomPeakFill { get; set; }

        public ValueDto<float>? PeakWidth { get; set; }

        public ValueDto<float>? PeakGap { get; set; }

        public ValueDto<float>? PeakHeightScale { get; set; }

        public BrushDto? Background { get; set; }

        /// <summary>
        /// The constructor does not fill this flag and CopyTo does not read it.
        /// </summary>
        public ValueDto<bool>? ShowZeroLine { get; set; }

        public ValueDto<bool>? IgnoreDpiScaling { get; set; }

        public ValueDto<float>? PeakMagnitudeThreshold { get; set; }

        public ValueDto<float>? Quality { get; set; }

        public ValueDto<float>? Height { get; set; }

        public ValueDto<bool>? IsHidden { get; set; }

        public ValueDto<float>? AutoRangeMaxScale { get; set; }

        public ValueDto<bool>? IsAutoRangingEnabled { get; set; }

        public BrushDto? Border { get; set; }

        public BrushDto? Overlay { get; set; }

        public StrokeDto? TickLine { get; set; }

        public StrokeDto? ZeroLine { get; set; }

        /// <summary>
        /// Stored as ValueDto&lt;Thickness&gt;, matching BorderThickness on WaveformSettings.
        /// </summary>
        public ValueDto<Thickness>? BorderThickness { get; set; }
    }
}
