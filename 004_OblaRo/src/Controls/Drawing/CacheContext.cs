/*
 * Builds and shares one cached bitmap image among several visuals that render the same content.
 * Sources register through AddSource and RemoveSource. TryGetCache either returns the current
 * image or, under SyncRoot, picks a representative source with FindSource and rasterizes it with
 * Capture. The validity flag is cleared by InvalidateCache, which is also triggered by the canvas
 * settings that affect caching. Passing true to InvalidateCache also makes every source render
 * again so the image can be rebuilt.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Drawing;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using ImageDrawing = System.Windows.Media.ImageDrawing;

namespace OblaRo.Controls.Drawing;

public partial class CacheContext<TSource> where TSource : Visual, ICachingVisual
{
    #region Constructors
    public CacheContext()
    {
        SyncRoot = new object();
        // The brush is created on first use, and the true argument makes that creation
        // thread-safe. Its Viewbox is given in absolute units so that Capture can assign raw
        // source bounds directly.
        _captureBrush = new(() =>
        {
            var brush = new VisualBrush
            {
                ViewboxUnits = BrushMappingMode.Absolute
            };
            return brush;
        }, true);
        _captureVisual = new DrawingVisual();
        _sources = new Lazy<IndexedList<TSource>>();
    }
    #endregion

    #region Fields
    private readonly Lazy<IndexedList<TSource>> _sources;
    private readonly DrawingVisual _captureVisual;
    private readonly Lazy<VisualBrush> _captureBrush;
    private ICanvasContext? _canvasContext;
    /// <summary>
    /// Only a flag: clearing it does not release CachedDrawing, and the IsCacheValid getter also
    /// requires the drawing to exist.
    /// </summary>
    private bool _isCacheValid;
    #endregion
    
    #region Private Properties
    private IndexedList<TSource> Sources => _sources.Value;
    
    private DrawingVisual CaptureVisual
    {
        get { return _captureVisual; }
    }
    private VisualBrush CaptureBrush => _captureBrush.Value;
    private bool IsCacheSettingEnabled => CanvasContext?.Settings.IsRenderCacheEnabled ?? false;
    #endregion

    #region Public Properties
    protected object SyncRoot { get; }
    protected ImageDrawing? CachedDrawing { get; private set; }
    public bool IsCacheValid
    {
        get => _isCacheValid && CachedDrawing != null;
        private set { _isCacheValid = value; }
    }
    public bool CacheOnRender { get; set; }
    public IReadOnlyArray<TSource> ReadOnlySources => Sources.ReadOnly;
    public ICanvasContext? CanvasContext
    {
        get => _canvasContext;
        // Moves the settings subscription from the old context to the new one, so only the current
        // context's settings can invalidate this cache. The image is then marked stale because it
        // was built under the old settings.
        set
        {
            if (value == _canvasContext) return;
            var oldContext = _canvasContext;
            _canvasContext = value;
            if (oldContext != null)
            {
                oldContext.Settings.PropertyChanged -= HandleSettingsPropertyChanged;
            }
            if (value != null)
            {
                value.Settings.PropertyChanged += HandleSettingsPropertyChanged;
            }
            InvalidateCache(false);
        }
    }
    #endregion

    #region Public Methods
    public void AddSource(TSource source)
    {
        using var _ = TimedLocker.Lock(SyncRoot, timeout: true);
        Sources.Add(source);
    }
    
    public void RemoveSource(TSource source)
    {
        using var _ = TimedLocker.Lock(SyncRoot, timeout: true);
        Sources.Remove(source);
    }
    
    public bool TryGetCache(bool validateIfNeeded, out ImageDrawing? cache)
    {
        // With render caching switched off in the settings, no image is ever returned or built,
        // even if one is still held.
        if (!IsCacheSettingEnabled)
        {
            cache = null;
            return false;
        }
        cache = CachedDrawing;

        // if cache exists return
        if (IsCacheValid && cache != null) return true;

        // if not validating return
        if (!validateIfNeeded) return false;

        // Double-checked pattern: the first check above runs without the lock, and this recheck
        // stops a second caller from capturing again after another thread has already rebuilt the
        // image while it waited.
        using var _ = TimedLocker.Lock(SyncRoot, timeout: true);

        // we're the validator, double check the cache
        cache = CachedDrawing;
        if (IsCacheValid && cache != null) return true;

        // find the source to be representative
        var source = FindSource(out var scale);

        // update cache
        cache = Capture(source, enhancementFactor: scale.LargestDimension);
        if (cache == null) return false;

        if (!cache.IsFrozen && cache.CanFreeze)
            // freeze the cache image
            cache.Freeze();

        // set the cache as updated/valid
        CachedDrawing = cache;
        IsCacheValid = true;

        Guard.IsNotNull(cache);

        return true;
    }
    
    public ImageDrawing? Capture(Extent? bounds = null, float enhancementFactor = 1f)
    {
        var source = FindSource(out var scale);
        // Unlike TryGetCache, this neither takes SyncRoot nor stores the result as the cache; it
        // just returns a fresh image.
        return Capture(source, bounds, enhancementFactor * scale.LargestDimension);
    }
    /// <summary>
    /// Drops the cached image; with <paramref name="invalidateTexture"/> every source is invalidated
    /// and asked to render again, so the cached image is rebuilt.
    /// </summary>
    public void InvalidateCache(bool invalidateTexture = false)
    {
        // Clearing only the flag means the next TryGetCache(true) call rebuilds the image;
        // TryGetCache(false) reports a miss until then.
        IsCacheValid = false;
        if (!invalidateTexture) return;
        foreach (var source in ReadOnlySources)
        {
            // Each source renders on its own dispatcher.
            source.Dispatcher.InvokeAsyncChecked(() =>
            {
                source.InvalidateRender();
                source.Render();
            });
        }
    }

    public override string ToString()
    {
        return this.ToDiagnostic();
    }
    #endregion
    
    #region Protected/Private Methods

    /// <summary>
    /// Prefers the first source that is an ItemVisual holding a MediaDrawing; otherwise it takes
    /// the source that raised the running maximum scale last. The scale is kept as the
    /// component-wise maximum over all sources. For example, (2,1) then (1,3) gives (2,3) with the
    /// second source chosen. That maximum is then divided by the chosen source's own CaptureScale.
    /// With no sources it returns null, and scale stays at its default.
    /// </summary>
    private TSource? FindSource(out Vector scale)
    {
        // cache report the capture-adjusted scale;
        // we need to unscale the capture scale here to use elsewhere
        TSource? largest = default;
        TSource? media = default;
        var items = Sources.ReadOnly;
        scale = default;
        foreach (var item in items)
        {
            if (media == null && (item as ItemVisual)?.Item is MediaDrawing)
            {
                media = item;
            }
            var itemScale = item.CaptureScale;
            if (itemScale.X > scale.X || itemScale.Y > scale.Y)
            {
                scale = new Vector(
                    Math.Max((float) itemScale.X, scale.X),
                    Math.Max((float) itemScale.Y, scale.Y));
                largest = item;
            }
        }

        var source = media ?? largest;

        if (source == null)
        {
            return default;
        }
        
        // unscale the capture scale
        var srcScale = source.CaptureScale;
        scale /= srcScale;

        return source;
    }

    private ImageDrawing? Capture(TSource? source, Extent? bounds = null, float enhancementFactor = 1f)
    {
        // Only a source whose last render succeeded is captured, so an unrendered or invalidated
        // visual never becomes the cached image.
        if (source?.IsRenderValid != true)
        {
            return null;
        }
        
        var scale = source.CaptureScale * enhancementFactor;
        
        // get capture target and bounds and scale
        var captureTarget = source.CaptureTarget;

        if (captureTarget == null)
        {
            return null;
        }
        
        // Explicit bounds win over the source's full cache bounds. rawBounds stays in unscaled
        // units for the Viewbox, while captureBounds is the pixel size.
        var rawBounds = bounds ?? source.FullCacheBounds;
        var captureBounds = rawBounds;
        captureBounds = captureBounds.Scale(scale);
        
        // return on no bounds
        if (captureBounds.Width <= 1 ||
            captureBounds.Height <= 1 ||
            rawBounds.Width <= 1 ||
            rawBounds.Height <= 1)
        {
            return null;
        }
        
        // if capture bounds are too large, scale back
        const float maxWidth = 3840;
        const float maxHeight = 2160;
        // Caps the bitmap near 3840 by 2160 pixels. The scale is recomputed as the shrunk clamp
        // size divided by the raw size, so the same region is captured at a lower resolution
        // instead of being cropped.
        if (captureBounds.Width > maxWidth || captureBounds.Height > maxHeight)
        {
            var clampSize = new Size(maxWidth, maxHeight);
            scale = (Vector) (clampSize.ShrinkToAspect(new Aspect(captureBounds.Size)) / rawBounds.Size);
            captureBounds = rawBounds;
            captureBounds = captureBounds.Scale(scale);
        }
        
        try
        {
            var w = (int) captureBounds.Width;
            var h = (int) captureBounds.Height;
            // Truncating to int can bring a size just above one down to one, so it is checked
            // again.
            if (w <= 1 || h <= 1)
            {
                return null;
            }

            // At 96 DPI one bitmap pixel equals one device-independent unit, so w and h are the
            // pixel dimensions.
            var dpi = 96.0;
            var bitmap = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
            var captureVisual = CaptureVisual;
            var brush = CaptureBrush;
            var viewBox = rawBounds.ToRect();
            // The brush maps rawBounds onto the w by h rectangle drawn below, which is how the
            // scale is applied: the target is stretched rather than transformed.
            brush.Viewbox = viewBox;

            brush.Visual = captureTarget;
            using (var dc = captureVisual.RenderOpen())
            {
                dc.DrawRectangle(brush, null, new System.Windows.Rect(0, 0, w, h));
            }

            bitmap.Render(captureVisual);
            
            // The drawing is placed at the unscaled viewBox, so it lands in the source's own
            // coordinates while carrying the higher-resolution pixels.
            return new ImageDrawing(bitmap, viewBox);
        }
        catch (Exception ex)
        {
            // Any rendering failure is logged and reported to the caller as no image.
            Log.Handle(ex);
        }

        return null;
    }

    private void HandleSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Either setting changes whether or how the image should look, so the cache is dropped and
        // every source re-renders.
        switch (e.PropertyName)
        {
            // these settings in-aggregate impact how we cache
            case nameof(OblaRo.Settings.ICanvasSettings.IsRenderCacheEnabled):
            case nameof(OblaRo.Settings.ICanvasSettings.RenderQuality):
                InvalidateCache(true);
                break;
        }
    }

    #endregion
}
