/*
 * Shows a media file's rendered waveform as the control's Background image brush. Changes to
 * layout, Source, Range, Renderer, Settings or MediaOffset call UpdateWaveform. UpdateWaveform
 * skips the work when the last request already covers the same source and range at a similar
 * aspect, and otherwise starts RenderWaveform without awaiting it. RenderWaveform debounces
 * requests with _renderId, cancels the previous render's token and calls CreateBrush. CreateBrush
 * sizes a reused WriteableBitmap to the DPI- and quality-scaled pixel size and has the
 * IWaveformBitmapRenderer draw into it. _current records what the latest request covers, so a pan
 * that keeps the duration can shift the existing brush while the new render is pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Windows.Extensions;


namespace OblaRo.Windows.Controls
{
    public class WaveformControl : Border
    {
        /// <summary>
        /// Each render request increments this; a request that finds a different value after its
        /// delay or after drawing has been superseded and leaves Background alone.
        /// </summary>
        private int _renderId;

        /// <summary>
        /// Reused across renders while its pixel size matches, so the brush can keep the same
        /// ImageSource.
        /// </summary>
        private WriteableBitmap _waveform;

        /// <summary>
        /// Source, range and size of the latest request; cleared when the source changes or nothing
        /// can be rendered, so the next update is not skipped as equivalent.
        /// </summary>
        private WaveformInfo _current;

        /// <summary>
        /// Token source of the render in progress; CancelPrior cancels and disposes it before a new
        /// one is created.
        /// </summary>
        private System.Threading.CancellationTokenSource _currentRenderTokenSource;

        public WaveformControl()
        {
            SnapsToDevicePixels = false;
            UseLayoutRounding = false;

            // LayoutUpdated fires after every layout pass, so UpdateWaveform runs often and relies
            // on its equivalence check to avoid re-rendering.
            LayoutUpdated += WaveformControl_LayoutUpdated;
        }

        protected void UpdateWaveform(bool forceUpdate = false)
        {
            var size = new Spatial.Size((float)ActualWidth, (float)ActualHeight);
            var range = Range;
            var source = Source;
            var dpiScale = new OblaRo.Spatial.Vector(1);
            var mediaOffset = MediaOffset;

            // A hidden, invalid or zero-size control renders nothing; a later layout pass retries.
            if (!IsVisible || !size.IsValid || size.IsEmpty)
                return;

            // A new source drops the old image at once, so the previous file's waveform is not
            // shown while the new one renders.
            if (source != _current?.Source)
            {
                _current = null;
                Background = null;
                forceUpdate = true;
            }

            // Nothing bound, or the same source and range at an aspect within 0.1 of the last
            // request, means the current image is kept.
            if (!forceUpdate && ((_current == null && source == null) || (_current?.IsEquivalent(source, range, size.Aspect) ?? false)))
                return;

            // The comparison with false means DPI is applied only when Settings exists and does
            // not ignore it; with no Settings, dpiScale stays 1.
            if (Settings?.IgnoreDpiScaling == false)
                dpiScale = VisualTreeHelper.GetDpi(this).ToVector();

            RenderWaveform(range, size, dpiScale, mediaOffset)
                .HandleFaulted();
        }

        private async System.Threading.Tasks.Task RenderWaveform(TimeRange range, Spatial.Size size, Spatial.Vector dpiScale, TimeSpan mediaOffset)
        {
            var renderer = Renderer;
            var source = Source;

            // With no renderer, a source the file manager does not report as a file, or an empty
            // size or range, any pending render is cancelled, _current is cleared and the control
            // is hidden through Opacity.
            if (renderer == null || !renderer.MediaContext.FileManager.IsFile(source) || size.IsEmpty || range.IsEmpty)
            {
                CancelPrior();
                _current = null;
                Opacity = 0;
                return;
            }

            var prior = _current;
            var waveform = new WaveformInfo(source, range, size, dpiScale);
            _current = waveform;

            // Same source and duration at a similar aspect means only the start moved. For
            // example, with a 10 s window whose begin moves from 20 s to 22 s, x is 0.2, so the
            // old image slides by a fifth of its width until the new bitmap is ready.
            if (prior?.IsEquivalent(source, range.Duration, size.Aspect) ?? false)
            {
                if (Background is ImageBrush imageBrush)
                {
                    var x = (range.Begin.TotalSeconds - prior.Range.Begin.TotalSeconds) / range.Duration.TotalSeconds;
                    imageBrush.Viewbox = new System.Windows.Rect(imageBrush.Viewbox.X + x, imageBrush.Viewbox.Y, imageBrush.Viewbox.Width, imageBrush.Viewbox.Height);
                }
            }

            // Debounce: if another request arrives within the 200 ms wait, this one returns, so a
            // burst of changes renders once.
            var id = ++_renderId;
            await System.Threading.Tasks.Task.Delay(200);

            if (_renderId != id)
                return;

            try
            {
                CancelPrior();
                var tokenSource = new System.Threading.CancellationTokenSource();
                _currentRenderTokenSource = tokenSource;

                var brush = CreateBrush(source, range, mediaOffset, size, dpiScale, renderer, tokenSource.Token);

                // A null brush, a cancelled token or a newer request discards this result.
                if (brush == null || tokenSource.IsCancellationRequested || _renderId != id)
                    return;

                // Applied only while _current is still this request's info, so a later request's
                // state is not overwritten.
                if (source == _current?.Source && _current == waveform)
                {
                    // A Viewbox 1.05 image-heights tall, starting at -0.025, leaves a margin above
                    // and below; the waveform fills about 95% (1/1.05) of the height, centred.
                    double yInset = 0.025;

                    brush.Viewbox = new System.Windows.Rect(0, -yInset, 1, 1 + 2 * yInset);

                    Background = brush;
                    Opacity = 1;
                }
            }
            catch (System.OperationCanceledException) 
            {

            }
            catch (Exception ex)
            {
                Log.Handle(ex);
            }

            return;
        }

        private void CancelPrior()
        {
            // The field is cleared before cancelling so the disposed source is never cancelled
            // again.
            if (_currentRenderTokenSource is { } source)
            {
                _currentRenderTokenSource = null;
                source.Cancel();
                source.Dispose();
            }
        }

        private ImageBrush CreateBrush(string source, TimeRange range, TimeSpan mediaOffset, Spatial.Size size, OblaRo.Spatial.Vector dpiScale, IWaveformBitmapRenderer provider, System.Threading.CancellationToken token)
        {
            // A zero size gets a frozen empty brush without touching the bitmap or the renderer.
            if (size.IsEquivalentToZero())
            {
                var blank = new ImageBrush();
                blank.Freeze();
                return blank;
            }

            var bitmap = _waveform;
            // With no Settings bound the default settings are drawn.
            var parameters = Settings?.Clone(false) ?? new Settings.WaveformSettings();

            // A scale at or near zero, or disabled DPI scaling, falls back to 1.
            if (dpiScale.X <= 0.01 || dpiScale.Y <= 0.01 || parameters.IgnoreDpiScaling)
                dpiScale = new(1);

            // Only width gains resolution: X is scaled by Quality (at least 1) and rounded up, and
            // Y is forced to 1. For example, DPI 1.25 with Quality 2 gives 2.5, rounded to 3, so a
            // 400x100 control renders a 1200x100 bitmap.
            dpiScale *= Math.Max(1, parameters.Quality);
            dpiScale = new OblaRo.Spatial.Vector((float)Math.Ceiling(dpiScale.X), 1);
            size *= dpiScale;
            var sizeI = size.ToSizeI();

            // Peak gap and width scale with the horizontal factor to keep their on-screen size;
            // the width stays at least one pixel and the gap is never negative.
            parameters.PeakGap = Math.Max(0, parameters.PeakGap * dpiScale.X);
            parameters.PeakWidth = Math.Max(1, parameters.PeakWidth * dpiScale.X);

            if (bitmap == null || bitmap.Width != sizeI.Width || bitmap.Height != sizeI.Height)
            {
                BitmapScalingMode scalingMode = BitmapScalingMode.Unspecified;

                // With scalingMode fixed at Unspecified, this switch yields HighQuality.
                var mode = scalingMode switch
                {
                    BitmapScalingMode.Unspecified or BitmapScalingMode.HighQuality => BitmapScalingMode.HighQuality,
                    _ => BitmapScalingMode.NearestNeighbor,
                };

                bitmap = new WriteableBitmap(sizeI.Width, sizeI.Height, 96, 96, PixelFormats.Bgra32, null);
                bitmap.SetValue(RenderOptions.BitmapScalingModeProperty, mode);
                _waveform = bitmap;
            }

            // The scaled values live on the clone, which is copied into the renderer's own
            // settings before it draws.
            parameters.CopyTo(provider.WaveformSettings, false);

            // The returned task is not awaited here.
            provider.RenderWaveform(source, range, mediaOffset, bitmap, token)
                .HandleFaulted();

            if (token.IsCancellationRequested)
                return null;

            // The existing Background brush is reused, with its image swapped in if needed, so its
            // Viewbox state carries over until RenderWaveform resets it.
            if (Background is ImageBrush brush)
            {
                if (brush.ImageSource == bitmap)
                    return brush;

                brush.ImageSource = bitmap;
                return brush;
            }

            return new ImageBrush(bitmap);
        }


        #region Event Handling

        private void WaveformControl_LayoutUpdated(object sender, EventArgs e)
        {
            UpdateWaveform();
        }

        #endregion

        #region Data Bindings

        private static void HandleRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((WaveformControl)sender).UpdateWaveform();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old settings object to the new one, so
        /// edits inside the settings also force a re-render; the range and size checks do not cover
        /// settings.
        /// </summary>
        private static void HandleWaveformSettingsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var control = (WaveformControl)sender;
            if (e.OldValue is INotifyPropertyChanged oldSettings)
                oldSettings.PropertyChanged -= control.WaveformSettings_PropertyChanged;
            if (e.NewValue is INotifyPropertyChanged newSettings)
                newSettings.PropertyChanged += control.WaveformSettings_PropertyChanged;
            control.UpdateWaveform(true);
        }

        /// <summary>
        /// A changed offset forces a render because the equivalence check ignores MediaOffset.
        /// </summary>
        private static void HandleMediaOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((WaveformControl)sender).UpdateWaveform(true);
        }

        #endregion

        #region Data Dependency Properties

        public static readonly DependencyProperty MediaOffsetProperty =
            DependencyProperty.Register("MediaOffset", typeof(TimeSpan), typeof(WaveformControl),
                new UIPropertyMetadata(TimeSpan.Zero, HandleMediaOffsetChanged)
            );

        /// <summary>
        /// Defaults to Empty, which makes RenderWaveform hide the control.
        /// </summary>
        public static readonly DependencyProperty RangeProperty =
            DependencyProperty.Register("Range", typeof(TimeRange), typeof(WaveformControl),
                new UIPropertyMetadata(TimeRange.Empty, HandleRangeChanged)
            );

        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(string), typeof(WaveformControl),
                new UIPropertyMetadata(null, HandleSourceChanged)
            );

        public static readonly DependencyProperty RendererProperty =
            DependencyProperty.Register("Renderer", typeof(IWaveformBitmapRenderer), typeof(WaveformControl),
                new UIPropertyMetadata(null, HandleWaveformRendererChanged)
            );

        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(Settings.WaveformSettings), typeof(WaveformControl),
                new UIPropertyMetadata(null, HandleWaveformSettingsChanged)
            );

        #endregion

        #region Data Bindings

        /// <summary>
        /// Not forced: UpdateWaveform itself notices that the source differs from _current.
        /// </summary>
        private static void HandleSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((WaveformControl)sender).UpdateWaveform();
        }

        private static void HandleWaveformRendererChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((WaveformControl)sender).UpdateWaveform();
        }

        private void WaveformSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateWaveform(true);
        }

        #endregion

        #region Data Properties

        public TimeSpan MediaOffset
        {
            get => (TimeSpan)GetValue(MediaOffsetProperty);
            set => SetValue(MediaOffsetProperty, value);
        }

        public TimeRange Range
        {
            get => (TimeRange)GetValue(RangeProperty);
            set => SetValue(RangeProperty, value);
        }

        public IWaveformBitmapRenderer Renderer
        {
            get => (IWaveformBitmapRenderer)GetValue(RendererProperty);
            set => SetValue(RendererProperty, value);
        }

        public Settings.WaveformSettings Settings
        {
            get => (Settings.WaveformSettings)GetValue(SettingsProperty);
            set => SetValue(SettingsProperty, value);
        }

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// Immutable record of one render request, used to decide whether a later request can be
        /// skipped or handled as a pan.
        /// </summary>
        private class WaveformInfo
        {
            public WaveformInfo(string source, TimeRange range, Spatial.Size size, OblaRo.Spatial.Vector dpiScale)
            {
                Source = source;
                Range = range;
                Size = size;
                DpiScale = dpiScale;
            }

            /// <summary>
            /// Compares the duration only, so a window that moved but kept its length still
            /// matches; used to detect pans.
            /// </summary>
            public bool IsEquivalent(string source, TimeSpan duration, Aspect aspect)
            {
                if (Source == source && Range.Duration.IsEquivalent(duration))
                    return Size.Aspect.IsEquivalent(aspect, Tolerance.Offset(0.1f));

                return false;
            }

            /// <summary>
            /// Compares the whole range; used by UpdateWaveform to skip unchanged requests.
            /// </summary>
            public bool IsEquivalent(string source, TimeRange range, Aspect aspect)
            {
                if (Source == source && Range.IsEquivalent(range))
                    return Size.Aspect.IsEquivalent(aspect, Tolerance.Offset(0.1f));

                return false;
            }

            public Spatial.Vector DpiScale
            {
                get;
            }

            public Spatial.Size Size
            {
                get;
            }

            public TimeRange Range
            {
                get;
            }

            public string Source
            {
                get;
            }
        }

        #endregion
    }
}
