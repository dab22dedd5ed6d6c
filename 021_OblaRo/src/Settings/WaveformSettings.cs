/*
 * Holds the appearance and sizing options for drawing a waveform: fills for the upper and lower
 * peaks, the background, overlay and border, the strokes for the zero and tick lines, and the
 * numeric peak, height and range values. The constructor calls SetDefaults, which assigns through
 * the public properties, so the same Constrain bounds apply to defaults as to later edits. Every
 * property setter stores its value through Notifier.SetProperty. CopyTo pushes each value onto
 * another instance through that instance's setters.
 */
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Settings
{
    /// <inheritdoc/>
    public class WaveformSettings : Settings<WaveformSettings>
    {
        #region Fields

        /// <summary>
        /// Backing fields for the properties below. SetDefaults never assigns _peakGap,
        /// _ignoreDpiScaling, _overlay, _border or _borderThickness, so those keep whatever value
        /// they already hold.
        /// </summary>
        private Brush _topPeakFill = default!;
        private Brush _bottomPeakFill = default!;
        private Brush _background = default!;
        private float _peakWidth;
        private float _peakGap;
        private float _peakHeightScale;
        private float _peakMagnitudeThreshold;
        private Stroke _zeroLine = default!;
        private Stroke _tickLine = default!;
        private Stroke _minorTickLine = default!;
        private bool _showZeroLine;
        private bool _ignoreDpiScaling;
        private float _quality;
        private float _height;
        private bool _isAutoRangingEnabled;
        private float _autoRangeMaxScale;
        private Brush _overlay = default!;
        private Brush _border = default!;
        private Thickness _borderThickness;
        private WaveformAlignment _verticalAlignment;
        private float _rulerHeight;
        #endregion

        #region Constructors

        public WaveformSettings()
        {
            // Called here so a new instance starts with the values from SetDefaults rather than
            // the raw field defaults.
            SetDefaults();
        }

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override void SetDefaults()
        {
            TopPeakFill = new Brush.SolidColor(new Color("#999"));
            // This assigns the same Brush object that TopPeakFill now holds. Setting TopPeakFill
            // to a new brush later does not change BottomPeakFill.
            BottomPeakFill = TopPeakFill;
            Background = new Brush.SolidColor(new Color("#000"));
            // Each value below sits inside its setter's Constrain bounds. For example, Height 40
            // is above its lower bound of 10, and AutoRangeMaxScale 16 lies between 0.01 and 100.
            PeakMagnitudeThreshold = 0;
            PeakHeightScale = 1f;
            PeakWidth = 1f;
            Quality = 1f;
            Height = 40;
            IsAutoRangingEnabled = true;
            AutoRangeMaxScale = 16;
            VerticalAlignment = WaveformAlignment.Center;
            // RulerHeight 0 equals the lower bound of its Constrain range.
            RulerHeight = 0;
            ShowZeroLine = true;
            // The zero line and the major tick line get the same color string. The minor tick line
            // gets a different one, so the two tick kinds can be told apart.
            ZeroLine = new Stroke(new Brush.SolidColor(new Color("#33FFFFFF")));
            TickLine = new Stroke(new Brush.SolidColor(new Color("#33FFFFFF")));
            MinorTickLine = new Stroke(new Brush.SolidColor(new Color("#1AFFFFFF")));
        }

        /// <inheritdoc/>
        public override void CopyTo(WaveformSettings destination, bool deepCopy = false)
        {
            // Every assignment goes through the destination's setter, so the destination's
            // Notifier and Constrain calls run for each value. Brushes and strokes are assigned,
            // not rebuilt.
            destination.TopPeakFill = TopPeakFill;
            destination.BottomPeakFill = BottomPeakFill;
            destination.PeakGap = PeakGap;
            destination.PeakWidth = PeakWidth;
            destination.PeakHeightScale = PeakHeightScale;
            destination.PeakMagnitudeThreshold = PeakMagnitudeThreshold;
            destination.IgnoreDpiScaling = IgnoreDpiScaling;
            destination.Quality = Quality;
            destination.Background = Background;
            destination.Height = Height;
            destination.IsAutoRangingEnabled = IsAutoRangingEnabled;
            destination.AutoRangeMaxScale = AutoRangeMaxScale;
            destination.Overlay = Overlay;
            destination.Border = Border;
            destination.BorderThickness = BorderThickness;
            destination.VerticalAlignment = VerticalAlignment;
            destination.RulerHeight = RulerHeight;
            destination.ShowZeroLine = ShowZeroLine;
            destination.ZeroLine = ZeroLine;
            destination.TickLine = TickLine;
            destination.MinorTickLine = MinorTickLine;
        }

        #endregion

        #region Properties

        public Brush TopPeakFill
        {
            get => _topPeakFill;
            set => Notifier.SetProperty(ref _topPeakFill, value);
        }

        public Brush BottomPeakFill
        {
            get => _bottomPeakFill;
            set => Notifier.SetProperty(ref _bottomPeakFill, value);
        }

        public Stroke ZeroLine
        {
            get => _zeroLine;
            set => Notifier.SetProperty(ref _zeroLine, value);
        }

        public Stroke TickLine
        {
            get => _tickLine;
            set => Notifier.SetProperty(ref _tickLine, value);
        }

        public Stroke MinorTickLine
        {
            get => _minorTickLine;
            set => Notifier.SetProperty(ref _minorTickLine, value);
        }

        public bool ShowZeroLine
        {
            get => _showZeroLine;
            set => Notifier.SetProperty(ref _showZeroLine, value);
        }

        public bool IgnoreDpiScaling
        {
            get => _ignoreDpiScaling;
            set => Notifier.SetProperty(ref _ignoreDpiScaling, value);
        }

        public float Quality
        {
            get => _quality;
            // Quality is passed through Constrain with bounds 0.1 and 10 before it is stored.
            set => Notifier.SetProperty(ref _quality, value.Constrain(0.1f, 10));
        }

        public float PeakGap
        {
            get => _peakGap;
            // PeakGap has a lower bound of 0 and an upper bound of float.MaxValue.
            set => Notifier.SetProperty(ref _peakGap, value.Constrain(0, float.MaxValue));
        }

        public float PeakWidth
        {
            get => _peakWidth;
            // PeakWidth and PeakHeightScale both have a lower bound of 0.1.
            set => Notifier.SetProperty(ref _peakWidth, value.Constrain(0.1f, float.MaxValue));
        }

        public float PeakHeightScale
        {
            get => _peakHeightScale;
            set => Notifier.SetProperty(ref _peakHeightScale, value.Constrain(0.1f, float.MaxValue));
        }

        public float PeakMagnitudeThreshold
        {
            get => _peakMagnitudeThreshold;
            // The threshold has bounds of 0 and 1. The default of 0 sits at the lower bound.
            set => Notifier.SetProperty(ref _peakMagnitudeThreshold, value.Constrain(0, 1));
        }

        public bool IsAutoRangingEnabled
        {
            get => _isAutoRangingEnabled;
            set => Notifier.SetProperty(ref _isAutoRangingEnabled, value);
        }

        public float AutoRangeMaxScale
        {
            get => _autoRangeMaxScale;
            // The upper bound of 100 also holds for any value copied in by CopyTo.
            set => Notifier.SetProperty(ref _autoRangeMaxScale, value.Constrain(0.01f, 100));
        }

        public float Height
        {
            get => _height;
            // The lower bound for Height is 10.
            set => Notifier.SetProperty(ref _height, value.Constrain(10, float.MaxValue));
        }

        public Brush Background
        {
            get => _background;
            set => Notifier.SetProperty(ref _background, value);
        }

        public Brush Overlay
        {
            get => _overlay;
            set => Notifier.SetProperty(ref _overlay, value);
        }

        public Brush Border
        {
            get => _border;
            set => Notifier.SetProperty(ref _border, value);
        }

        public Thickness BorderThickness
        {
            get => _borderThickness;
            set => Notifier.SetProperty(ref _borderThickness, value);
        }

        public WaveformAlignment VerticalAlignment
        {
            get => _verticalAlignment;
            // SetDefaults sets this to WaveformAlignment.Center.
            set => Notifier.SetProperty(ref _verticalAlignment, value);
        }

        public float RulerHeight
        {
            get => _rulerHeight;
            // The upper bound is float.MaxValue, so only the lower bound of 0 limits this value in
            // practice.
            set => Notifier.SetProperty(ref _rulerHeight, value.Constrain(0, float.MaxValue));
        }

        #endregion
    }
}
