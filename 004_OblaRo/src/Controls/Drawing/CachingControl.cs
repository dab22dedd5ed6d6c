/*
 * Turns a control into a visual that can draw itself either live or from a bitmap cache shared
 * through a CacheContext. OnRender skips drawing when the control cannot render or an ancestor's
 * valid cache already covers it. Otherwise it draws the cached image if one is valid, or renders
 * live and, when CacheOnRender is set, captures and draws a fresh image. After a fresh capture,
 * the other sources sharing that cache are told to redraw. Registration with the shared cache
 * follows loading, unloading and assignment of CacheContext. The canvas context is taken from the
 * data context and pushed down into the cache.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Threading;
using ImageDrawing = System.Windows.Media.ImageDrawing;

namespace OblaRo.Controls.Drawing;

public class CachingControl : ObservableControl, ICachingVisual, IHasDispatcher
{
    #region Constructors
    public CachingControl(ICanvasContext canvasContext) : this()
    {
        CanvasContext = canvasContext;
    }

    protected CachingControl()
    {
        ClipToBounds = false;
    }
    #endregion
    
    #region Fields
    private CacheContext<CachingControl>? _cacheContext;
    private ICanvasContext? _canvasContext;
    private bool _isCacheable;
    #endregion
    
    #region Public Methods
    /// <summary>
    /// Called back by CacheContext.InvalidateCache(true): it clears the validity flags but leaves
    /// the cache alone, since the caller has already marked it stale.
    /// </summary>
    void ICachingVisual.InvalidateRender()
    {
        InvalidateRenderInternal(false);
    }

    /// <summary>
    /// Only schedules a new OnRender pass; it does not draw synchronously.
    /// </summary>
    void ICachingVisual.Render()
    {
        InvalidateVisual();
    }
    
    /// <summary>
    /// Unlike the interface version, this also marks the shared cache stale. validate schedules a
    /// redraw immediately.
    /// </summary>
    public virtual void InvalidateRender(bool validate = false)
    {
        InvalidateRenderInternal(true, validate);
    }

    public virtual ImageDrawing? Capture(Extent? bounds = null, float enhancementFactor = 1f)
    {
        return CacheContext?.Capture(bounds, enhancementFactor);
    }
    public override string ToString()
    {
        return this.ToDiagnostic(CanvasContext);
    }
    #endregion
    
    #region Protected Methods
    protected virtual bool Render(DrawingContext context)
    {
        return true;
    }
    
    protected virtual void BindCanvasContext(ICanvasContext canvasContext)
    {
        // Gives the cache context the canvas settings it watches for cache-affecting changes.
        CacheContext?.CanvasContext = canvasContext;
        InvalidateMeasure();
    }

    protected virtual void UnbindCanvasContext(ICanvasContext canvasContext)
    {
    }
    
    protected override void BindDataContext(object? dataContext)
    {
        base.BindDataContext(dataContext);
        if (dataContext is IHasCanvasContext hcc)
        {
            CanvasContext = hcc.CanvasContext;
        }
    }

    protected virtual void SetContentVisible(bool visible)
    {
        foreach (var element in Children.OfType<UIElement>())
        {
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    protected virtual void OnRenderInvalidated()
    {
    }

    protected sealed override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        // If an ancestor holds a valid cache, this control's pixels already come from that image,
        // so drawing here would duplicate work.
        if (!CanRender || HasCachedAncestor) return;

        bool invalidateChildren = false;
        
        var cache = CacheContext;
        using (var _ = TimedLocker.Lock(SyncRoot, timeout: true))
        {
            // first check to see if we can render from our own cache;
            // typically, with effects, we will have a source image
            // and an effect image
            if (IsCacheable && cache?.TryGetCache(false, out var rc) == true)
            {
                OnDrawingCache();
                context.DrawDrawing(rc);
            }
            // otherwise we have no cache to render, we need to render
            // ourselves and then try to capture an image for caching
            // for subsequent renders
            else
            {
                OnRendering();
                // IsRenderValid gates CacheContext.Capture, so a failed Render keeps this control
                // from being used as the capture source.
                if (Render(context))
                {
                    IsRenderValid = true;
                }

                // we've rendered, if we're cacheable
                // try to capture our cache
                if (IsCacheable && cache is
                    {
                        // Passing true may rasterize a source under the cache lock. The resulting
                        // image is drawn over the live content that was just rendered.
                        CacheOnRender: true 
                    } && 
                    cache.TryGetCache(true, out rc))
                {
                    OnDrawingCache();
                    context.DrawDrawing(rc);
                    invalidateChildren = true;
                }
            }
        }

        if (invalidateChildren)
        {
            // the cache has been updated; the other sources
            // sharing this cache need to render again to
            // pick up the update
            var targets = cache!.ReadOnlySources.Where(s => s != this);
            // Those sources find the cache valid on their next OnRender and draw it without
            // capturing again, so this does not cascade.
            foreach (var target in targets)
            {
                target.InvalidateRenderInternal(false, true);
            }
        }
    }
    #endregion
    
    #region Protected Methods
    protected override void OnLoading()
    {
        base.OnLoading();
        CacheContext?.AddSource(this);
    }

    protected override void OnUnloaded()
    {
        base.OnUnloaded();
        CacheContext?.RemoveSource(this);
    }

    protected virtual void OnRendering()
    {
        SetContentVisible(true);
    }
    
    protected virtual void OnDrawingCache()
    {
        // Live children are hidden only when the cached image is valid, so the image and the
        // children are not both shown.
        if (CacheContext?.IsCacheValid == true)
        {
            SetContentVisible(false);
        }
    }
    #endregion
    
    #region Private Methods
    /// <summary>
    /// invalidateCache chooses whether the shared image is also marked stale, and validate chooses
    /// whether a redraw is scheduled; the flags are always cleared.
    /// </summary>
    private void InvalidateRenderInternal(bool invalidateCache, bool validate = false)
    {
        IsRenderValid = false;
        IsTransformValid = false;

        if (invalidateCache)
        {
            CacheContext?.InvalidateCache(false);
        }
        OnRenderInvalidated();
        
        if (validate)
        {
            InvalidateVisual();
        }
    }
    #endregion
    
    #region Private Properties
    protected virtual bool CanRender => IsMeasureValid && IsLoaded;
    protected bool HasCachedAncestor
    {
        get
        {
            // Walks up through consecutive CachingControl parents only; a parent of any other type
            // ends the search with false.
            if (Parent is not CachingControl cc)
            {
                return false;
            }

            // if our parent is not cacheable or doesn't have a cache
            // check to see if the cache will come from further up our lineage
            if (!cc.IsCacheable || cc.CacheContext?.IsCacheValid != true)
            {
                return cc.HasCachedAncestor;
            }
            
            // otherwise, if our parent is cacheable and has a cache,
            // we can assume that cache will be or is used to draw our image
            // this removes our need to cache, since any future changes
            // will be cached wholistically via our parent
            return true;
        }
    }
    #endregion
    
    #region Public Properties
    public bool IsRenderValid { get; private set; }
    protected bool IsTransformValid { get; private set; }
    protected IWpfMediaProvider? MediaProvider => (IWpfMediaProvider?) CanvasContext?.MediaProvider;
    protected bool IsCacheSettingEnabled => CanvasContext?.Settings.IsRenderCacheEnabled ?? false;
    public virtual Extent FullCacheBounds
    {
        get
        {
            // base implementation uses the descendant bounds of the capture target
            var captureTarget = CaptureTarget;
            var db = VisualTreeHelper.GetDescendantBounds(captureTarget);
            
            // VisualTreeHelper returns Rect.Empty, whose sizes are infinite, for a visual with no
            // content; that case becomes the default extent.
            if (double.IsInfinity(db.Width) ||
                double.IsInfinity(db.Height))
                return default;
                
            return db.ToExtent();
        }
    }

    public virtual Visual CaptureTarget => this;
    
    public virtual OblaRo.Spatial.Vector CaptureScale => new(1f);
    public ICanvasContext? CanvasContext
    {
        get => _canvasContext;
        private set
        {
            // Unbinding the old context before binding the new one lets subclasses release old
            // subscriptions first.
            if (!Notifier.SetProperty(ref _canvasContext, value, 
                    out var oldContext)) return;
            
            if (oldContext != null)
            {
                UnbindCanvasContext(oldContext);
            }

            if (value != null)
            {
                BindCanvasContext(value);
            }
            OnPropertyChanged();
        }
    }
    
    public CacheContext<CachingControl>? CacheContext
    {
        get => _cacheContext;
        set
        {
            // Leaves the old cache's source list before joining the new one, and hands the new
            // cache this control's canvas context if one is set.
            if (!Notifier.SetProperty(ref _cacheContext, value, 
                    out var oldValue)) return;

            if (oldValue != null)
            {
                oldValue.RemoveSource(this);
            }
            
            var ctx = CanvasContext;
            if (value != null)
            {
                if (ctx != null)
                {
                    value.CanvasContext = ctx;
                }
                value.AddSource(this);
            }
            
            // Redraws only when the control is measured and loaded, so the new cache is used at
            // once without forcing a render too early.
            if (CanRender)
            {
                InvalidateRenderInternal(false, true);
            }
            OnPropertyChanged();
        }
    }
    public bool IsCacheable
    {
        get => _isCacheable;
        set
        {
            if (!Notifier.SetProperty(ref _isCacheable, value)) return;
            // Any change, including setting false, ensures a CacheContext exists; its setter then
            // registers this control as a source.
            CacheContext ??= new CacheContext<CachingControl>();
            OnPropertyChanged();
        }
    }
    #endregion
}
