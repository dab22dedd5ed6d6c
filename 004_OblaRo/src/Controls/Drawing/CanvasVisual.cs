using System;
using OblaRo.Collections.Specialized;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Collections;
using OblaRo.Controls.Drawing;
using OblaRo.Extensions;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Services;

namespace OblaRo.Controls.Drawing
{
    /// <summary>
    ///     Represents the root visual for all visual elements within a canvas.
    /// </summary>
    public partial class CanvasVisual
        : Visual,
        ICachingVisual,
        IHasDispatcher,
        IParent<CanvasVisual>,
        IChild
    {
        private readonly ReferenceCounter _renderSuspensions = new();
        private CacheContext<CanvasVisual>? _cacheContext;
        private bool _isCacheable;
        private CanvasVisual? _parent;
        private DateTime _lastRender;

        /// <summary>
        ///     Initializes a new instance of <see cref="CanvasVisual"/>.
        /// </summary>
        /// <param name="canvasContext"></param>
        public CanvasVisual(ICanvasContext canvasContext)
        {
            DispatcherProxy = new DispatcherProxy(Dispatcher, false);
            SyncLock = new object();
            CanvasContext = canvasContext;
            ContentRoot = new DrawingVisual();

            // ContentRoot is the only WPF visual child, which is why VisualChildrenCount is fixed
            // at 1. Attached child visuals are placed under ContentRoot.Children, not directly
            // under this visual.
            AddVisualChild(ContentRoot);

            // Children is created after ContentRoot, because attaching and detaching children goes
            // through ContentRoot.
            Children = new CanvasVisualList(this);
        }

        public CanvasVisual? GetVisualAt(Extent extent, Func<CanvasVisual, bool>? predicate = null)
            => GetVisualAt<CanvasVisual>(extent, predicate);

        public virtual TVisual? GetVisualAt<TVisual>(Extent extent, Func<TVisual, bool>? predicate = null)
            where TVisual : CanvasVisual
        {
            return default;
        }

        #region ICachingVisual

        /// <summary>
        /// Through the interface, the cache is invalidated but children are not, and no render is
        /// requested.
        /// </summary>
        void ICachingVisual.InvalidateRender()
        {
            InvalidateRender(false, false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Invalidates the rendering context for this visual.
        /// </summary>
        /// <param name="invalidateChildren"></param>
        /// <param name="validateNow"></param>
        public virtual void InvalidateRender(bool invalidateChildren = false, bool validateNow = false)
        {
            InvalidateRenderInternal(true, invalidateChildren, validateNow);
        }

        /// <summary>
        /// Each scope adds one reference, and disposing the returned object releases it, so nested
        /// scopes are counted.
        /// </summary>
        public IDisposable BeginRenderSuspensionScope()
        {
            return _renderSuspensions.HoldReference();
        }

        /// <summary>
        /// Returns null when no cache context is assigned.
        /// </summary>
        public virtual System.Windows.Media.ImageDrawing? Capture(Extent? bounds = default, float enhancementFactor = 1)
        {
            return CacheContext?.Capture(bounds, enhancementFactor);
        }

        /// <summary>
        /// Renders this visual now, unless a render suspension scope is open.
        /// </summary>
        public void Render()
        {
            if (_renderSuspensions.HasReference())
                return;

            // The content is drawn on this visual's own dispatcher.
            if (!CheckAccess())
            {
                Dispatcher.InvokeAsync(Render);
                return;
            }

            RenderInternal();
        }

        public override string ToString() => this.ToDiagnostic(CanvasContext);

        #endregion

        #region Protected Methods

        /// <summary>
        ///     Returns the child at the specified index.
        /// </summary>
        protected sealed override Visual GetVisualChild(int index)
        {
            // Only index 0 is valid, matching VisualChildrenCount.
            if (index != 0)
                throw new ArgumentException(nameof(index));

            return ContentRoot;
        }

        /// <summary>
        ///     Assigns the specified canvas context to the visual tree and any corresponding renderer.
        /// </summary>
        protected virtual void BindCanvasContext(ICanvasContext canvasContext)
        {
            if (CacheContext is CacheContext<CanvasVisual> cache)
                cache.CanvasContext = canvasContext;
        }

        /// <summary>
        ///     Removes associations to the specific canvas context
        ///     from the visual tree and renderer.
        /// </summary>
        protected virtual void UnbindCanvasContext(ICanvasContext canvasContext)
        {
        }

        protected virtual void SetContentVisible(bool visible)
        {
        }

        /// <summary>
        /// Places the visual under ContentRoot at its index in Children. A false result means the
        /// visual is already there. The child list logs this result rather than marking the visual
        /// attached.
        /// </summary>
        protected virtual bool AttachVisual(CanvasVisual visual)
        {
            var children = ContentRoot.Children;
            var index = Children.ReadOnly.IndexOf(visual);

            if (children.IndexOf(visual) == index)
                return false;

            children.Remove(visual);
            children.Insert(Math.Min(index, children.Count), visual);
            return true;
        }

        protected virtual bool DetachVisual(CanvasVisual visual)
        {
            if (!ContentRoot.Children.Contains(visual))
                return false;

            ContentRoot.Children.Remove(visual);
            return true;
        }

        /// <summary>
        /// The target is added before the transition starts, so both visuals are present while it
        /// plays. The source is removed in finally, whether the transition completes, fails or is
        /// cancelled. Errors are logged only when no cancellation was requested; otherwise they
        /// propagate after the removal.
        /// </summary>
        protected async Task BeginContentTransition(CanvasVisual from, CanvasVisual to, TransitionEventArgs e)
        {
            var doRender = true;

            CanvasVisualTransition? transition = null;

            try
            {
                if (doRender)
                {
                    transition = new CanvasVisualTransition(e.Transition, from, to, this);
                }

                Children.Add(to);

                // Start the transition. We want to play the transition 
                // and wait for it asynchronously.

                var task = transition?.Begin() ?? Task.CompletedTask;
                // The task is registered with the event args before it is awaited, so the caller
                // can await it too.
                e.AddTransitionTask(task);

                await task.ConfigureAwait(true);
            }
            catch (Exception ex) when (!e.CancellationToken.IsCancellationRequested)
            {
                OblaRo.Log.Handle(ex);
            }
            finally
            {
                Children.Remove(from);
            }
        }

        protected virtual DrawingContext? GetCacheDrawingContext()
        {
            // RenderOpen replaces ContentRoot's existing drawing content once the context is
            // closed.
            return ContentRoot.RenderOpen();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Both flags are cleared synchronously, so IsRenderValid reads false at once. The
        /// remaining work is posted at Normal priority. Children are invalidated recursively but
        /// are not rendered, and this visual renders only when validate is true.
        /// </summary>
        private void InvalidateRenderInternal(bool invalidateCache, bool invalidateChildren, bool validate)
        {
            // IMPORTANT: Ignore annotations that render via callouts.
            if (this is CanvasDrawingVisual drawingVisual)
            {
                if (drawingVisual.Item is CalloutAnnotation)
                    return;
            }

            IsRenderValid = false;
            IsTransformValid = false;

            var now = DateTime.Now;
            _lastRender = now;

            // Invalidating children and the cache, and any render, happen on this visual's own
            // dispatcher.
            base.Dispatcher.InvokeAsyncChecked(delegate
            {
                if (invalidateChildren)
                {
                    foreach (var child in Children)
                    {
                        child.InvalidateRender(true, false);
                    }
                }

                if (invalidateCache)
                {
                    CacheContext?.InvalidateCache();
                }

                OnRenderInvalidated();

                if (validate)
                {
                    Render();
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Rendering is skipped when the render is valid, when CanRender is false, or when
        /// HasCachedAncestor is true. On the cached-image path below, IsRenderValid is not set.
        /// </summary>
        private void RenderInternal()
        {
            if (IsRenderValid ||
                HasCachedAncestor ||
                !CanRender)
                return;

            var cache = CacheContext;

            // The lock is held through both cache draws and RenderOverride.
            using var locker = TimedLocker.Lock(SyncLock);

            // Visuals directly attached to the cache context bypass
            // the normal rendering mechanism. The result of a 
            // transition is the cache Image.

            if (IsCacheable &&
                cache is not null &&
                cache.TryGetCache(false, out var cachedImage))
            {
                // Scenario: This is a cached visual (e.g. transitioning FROM in a BlendTransition,
                // or possibly a visual that is cached due to expensive rendering operations).
                // Ensure it is drawn along with the remainder of the cache.

                using var dc = GetCacheDrawingContext();

                if (dc is not null)
                {
                    OnDrawingCache();
                    dc!.DrawDrawing(cachedImage);
                    return;
                }

                // Puposfely fall through to the remainder of the logic in RenderInternal,
                // to ensure the backing cache is updated and ancestors are properly
                // redrawn to display the composite cache.
            }

            OnRendering();

            // IsRenderValid becomes true only when RenderOverride reports success.
            if (RenderOverride())
            {
                IsRenderValid = true;
            }

            // IMPORTANT
            // The caller's drawing context is retrieved within the UPDATED logic, specifically
            // Render may create an entirely new content root context. In such cases, we need
            // to grab that new context and update the cached item before returning control
            // back to the parent (which is involved in rendering a cache of this item).

            if (IsCacheable &&
                cache is not null &&
                cache.TryGetCache(true, out var cachedUpdatedImage))
            {
                using var dc = GetCacheDrawingContext();

                if (dc is not null)
                {
                    OnDrawingCache();
                    dc!.DrawDrawing(cachedUpdatedImage);
                }
            }
        }

        #endregion

        #region Properties

        protected virtual bool CanRender => true;

        protected void Log(string message, LogAspect feature = LogAspect.Render, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
        {
        }

        protected virtual bool HasCachedAncestor => false;

        protected bool IsTransformValid { get; private set; }

        protected IWpfMediaProvider? MediaProvider => (IWpfMediaProvider?)CanvasContext?.MediaProvider;

        protected bool IsCacheSettingEnabled => CanvasContext?.Settings.IsRenderCacheEnabled ?? false;

        protected object SyncLock { get; }

        protected IDispatcher DispatcherProxy { get; }

        protected sealed override int VisualChildrenCount => 1;

        IDispatcher IHasDispatcher.Dispatcher => DispatcherProxy;

        public DrawingVisual ContentRoot { get; }

        public bool IsAttached { get; protected set; }

        /// <summary>
        ///     Gets a value indicating whether this visual's rendering context is valid.
        /// </summary>
        public bool IsRenderValid { get; private set; }

        public virtual Extent FullCacheBounds
        {
            get
            {
                // An empty visual yields Rect.Empty, whose width and height are negative infinity.
                // IsInfinity also matches these, so such a visual maps to the default extent.
                var cacheBounds = VisualTreeHelper.GetDescendantBounds(CaptureTarget);
                return double.IsInfinity(cacheBounds.Width) || double.IsInfinity(cacheBounds.Height)
                    ? default
                    : cacheBounds.ToExtent();
            }
        }

        public virtual Visual CaptureTarget => this;

        public virtual OblaRo.Spatial.Vector CaptureScale => new(1);

        public ICanvasContext CanvasContext { get; }

        public CacheContext<CanvasVisual>? CacheContext
        {
            get => _cacheContext;
            set
            {
                CacheContext<CanvasVisual>? oldValue = default;
                // Setting the same context again does nothing. Otherwise this visual is
                // unregistered from the old context and registered with the new one, which first
                // receives this visual's canvas context.
                if (!PropertyHelper.Set(ref _cacheContext, value, out oldValue))
                    return;

                if (oldValue is not null)
                    oldValue.RemoveSource(this);

                var context = CanvasContext;
                if (value is not null)
                {
                    if (context is not null)
                        value.CanvasContext = context;

                    value.AddSource(this);
                }

                if (CanRender)
                {
                    // The existing cache is kept, children are invalidated, and a render is
                    // requested.
                    InvalidateRenderInternal(invalidateCache: false, invalidateChildren: true, validate: true);
                }
            }
        }


        /// <summary>
        ///     Indicates whether this visual content will be contained within a <see cref="ContentCache"/>.
        /// </summary>
        /// <remarks>
        ///     In cases where this property is not <c>true</c>, the cache is only valid for one render cycle.
        ///     In all other scenarios, the cache is persisted across render cycles.
        /// </remarks>
        public bool IsCacheable
        {
            get => _isCacheable;
            set
            {
                // NOTE: This must be kept as a flag
                // so that it may be set prior to being attached to the visual tree

                var oldValue = false;
                // Only a real change reaches this point. If no context exists yet, one is created,
                // and the CacheContext setter then requests a render.
                if (!PropertyHelper.Set(ref _isCacheable, value, out oldValue))
                    return;

                if (CacheContext is null)
                    CacheContext = new CacheContext<CanvasVisual>();
            }
        }

        public double Opacity
        {
            get
            {
                // VerifyAccess throws when called off the thread that owns this visual.
                VerifyAccess();
                return VisualOpacity;
            }
            set
            {
                VerifyAccess();
                VisualOpacity = value;
            }
        }

        public System.Windows.Media.Effects.Effect? Effect
        {
            get
            {
                VerifyAccess();
                return VisualEffect;
            }
            set
            {
                VerifyAccess();
                VisualEffect = value;
            }
        }

        public CanvasVisualList Children { get; }

        public int ChildCount => Children.Count;

        public bool HasParent => Parent is not null;

        public bool HasChildren => ChildCount > 0;

        public CanvasVisual? Parent
        {
            get => _parent;
            set
            {
                CanvasVisual? oldValue = default;
                PropertyHelper.Set(ref _parent, value, out oldValue);
            }
        }

        IParent? IHasParent.Parent => Parent;

        IReadOnlyArray<IChild> IHasChildren.Children => Children.ReadOnly;

        IReadOnlyArray<CanvasVisual> IParent<CanvasVisual>.Children => Children.ReadOnly;

        #endregion

        #region Events

        public event EventHandler<CollectionChangeEventArgs>? ChildCollectionChanged;

        #endregion

        protected virtual bool RenderOverride()
        {
            if (!CanRender)
                return false;

            // RenderOpen replaces only ContentRoot's own drawing, not its Children collection, so
            // attached child visuals stay in place.
            using (var dc = ContentRoot.RenderOpen())
            {
                if (CanvasContext.Settings.ShowDebugOverlays)
                    dc.DrawDebugOverlay(this);
            }

            foreach (var child in Children)
            {
                child.Render();
            }

            return true;
        }

        protected virtual void OnRenderInvalidated()
        {
        }

        protected virtual void OnRendering()
        {
            SetContentVisible(true);
        }

        protected virtual void OnDrawingCache()
        {
            // This visual's own content is hidden only while the cache is valid, so the cached
            // image stands in for it.
            if (CacheContext?.IsCacheValid ?? false)
            {
                SetContentVisible(false);
            }
        }

        protected virtual void OnAttaching()
        {
        }

        protected virtual void OnAttached()
        {
            BindCanvasContext(CanvasContext);
            CacheContext?.AddSource(this);
        }

        protected virtual void OnDetaching()
        {
            CacheContext?.RemoveSource(this);
            UnbindCanvasContext(CanvasContext);
        }

        protected virtual void OnDetached()
        {
        }

        /// <summary>
        /// Any change to the child collection invalidates this visual and its children and renders
        /// at once, then raises ChildCollectionChanged once for the whole batch.
        /// </summary>
        protected virtual void OnChildCollectionChanged(IReadOnlyArray<CanvasVisual> added, IReadOnlyArray<CanvasVisual> removed)
        {
            InvalidateRender(true, true);

            var args = new CollectionChangeEventArgs(CollectionChanges.Create(added, removed));
            ChildCollectionChanged?.Invoke(this, args);
        }

        public class CanvasVisualList : ChildList<CanvasVisual>
        {
            public CanvasVisualList(CanvasVisual owner) : base(owner)
            {
            }

            protected sealed override void OnBeginChanging(ICollectionBuilder<CanvasVisual> items)
            {
                base.OnBeginChanging(items);

                // These hooks run before the list changes: detaching hooks first, then attaching
                // hooks.
                items.ToReadOnly(out var changes);

                foreach (var visual in changes.Removed)
                    visual.OnDetaching();

                foreach (var visual in changes.Added)
                    visual.OnAttaching();
            }

            protected sealed override void OnEndChanging(ICollectionChanges<CanvasVisual> items)
            {
                base.OnEndChanging(items);

                var owner = Owner;

                if (owner is null)
                    return;

                // Removals are handled before additions, so a visual removed and re-added in the
                // same batch ends up attached.
                foreach (var child in items.Removed)
                {
                    owner.Log($"Detaching child visual '{child}'");

                    if (owner.DetachVisual(child))
                    {
                        child.IsAttached = false;

                        // Parent is cleared only if it still points to this owner, so a visual
                        // already moved under another parent keeps that parent.
                        if (child.Parent == Owner)
                        {
                            child.Parent = null;
                        }

                        child.OnDetached();

                        owner.Log($"Detached child visual '{child}'");
                    }
                    else
                    {
                        owner.Log($"Unable to detach child visual. Not found: '{child}'");
                    }
                }

                foreach (var child in items.Added)
                {
                    owner.Log($"Attaching child visual '{child}'");

                    if (owner.AttachVisual(child))
                    {
                        child.IsAttached = true;
                        // Parent is assigned before OnAttached, which binds the canvas context and
                        // registers with the cache.
                        child.Parent = owner;
                        child.OnAttached();

                        owner.Log($"Attached child visual '{child}'");
                    }
                    else
                    {
                        owner.Log($"Child visual already attached: '{child}'");
                    }
                }

                foreach (var viz in items.IndexChanged)
                {
                    owner.Log($"Updating child visual z-depth '{viz}'");

                    // AttachVisual moves the visual to its place and returns false when it is
                    // already there.
                    if (owner.AttachVisual(viz))
                    {
                        owner.Log($"Updated child z-depth: '{viz}'");
                    }
                    else
                    {
                        owner.Log($"Child already at z-depth: '{viz}'");
                    }
                }

                owner.OnChildCollectionChanged(items.Added, items.Removed);
            }
        }
    }
}
