using System;
using System.Threading.Tasks;
using OblaRo.Collections;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Services;
using OblaRo.Media;

namespace OblaRo.Controls.Drawing
{
    /// <summary> Represents a WPF element for displaying GPU-based <see cref="CanvasItem"/> objects. </summary>
    public partial class CanvasElement : VisualElement, IHasDispatcher
    {
        /// <summary> Initializes a new instance of <see cref="CanvasElement"/>. </summary>
        public CanvasElement()
        {
            Loaded += CanvasElement_Loaded;
            Unloaded += CanvasElement_Unloaded;

            // The proxy wraps this element's own Dispatcher; IHasDispatcher callers get this proxy
            // rather than the WPF Dispatcher.
            _dispatcher = new DispatcherProxy(Dispatcher, true);
        }

        /// <summary> Contains the value of the <see cref="ActiveContent"/> dependency property. </summary>
        public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register(
            nameof(ActiveContent), typeof(ICanvasList), typeof(CanvasElement),
                new UIPropertyMetadata(null, OnActiveContentChanged));

        /// <summary> Asynchronously initializes rendering to the underlying canvas. </summary>
        public async Task InitializeRender()
        {
            var isInitRequired = false;
            ICanvasContext? renderContext = null;

            // The check and the flag are set together under the lock, so only one caller runs
            // initialization. The flag is set before any async work, so a concurrent or later call
            // returns early. Initialization needs the element loaded, no rendered canvas yet, and
            // content that exposes a canvas context.
            using (TimedLocker.Lock(_syncLock))
            {
                renderContext = (_activeContentInternal as IHasCanvasContext)?.CanvasContext;
                if (_isLoaded && RenderedCanvas is null && renderContext is not null && !_isRenderInitialized)
                {
                    isInitRequired = true;
                    _isRenderInitialized = true;
                }
            }

            // This covers not loaded, already initialized, and content without a canvas context.
            if (!isInitRequired)
                return;

            var host = new HostVisual();

            //    Setting HostVisual as the Child of the WPF container will result in
            //    OnRendererBrushChanged being invoked because the HostVisual's Dispatcher
            //    will be picked up by the IBufferedCanvasRenderer. We need to prioritize setting
            //    the HostVisual on the parent container so that the Dispatcher is not crossed.

            Child = host;

            // Assigned only inside the delegate, on the render context's dispatcher.
            var renderPresentationSource = default(VisualTargetPresentationSource);

            // IMPORTANT: 
            // Per the MS documentation, when not running in the HostVisual's dispatcher,
            // we need to synchronously update the Visual/RootVisual properties within an
            // invoked action. However, we may want / need to sync this with the dispatcher
            // running the Canvas (i.e. from the playback controller).

            await renderContext!.Dispatcher.InvokeAsync(() =>
            {
                // NOTE: Initting the final visual tree for HostVisual needs to happen in the context
                // of what will eventually be used for rendering. In this case, we attempt to init
                // any resource equivalence for ancestor elements of the HostVisual - which is
                // this very WPF container element.

                renderPresentationSource = new VisualTargetPresentationSource(host);

                // This inner border shows the renderer's output, because OnRendererBrushChanged
                // assigns the brush as its Background.
                var renderedCanvas = new Border
                {
                    IsHitTestVisible = false,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                //  Render is wrapped in a container for scaling / translating and insets the rendered item
                //  with an underlying border background that will capture particular aspects of the renderer.

                var render = new Border
                {
                    IsHitTestVisible = false,
                    Background = ContentBackground ?? System.Windows.Media.Brushes.Transparent,
                    Child = renderedCanvas
                };

                // RootVisual is set inside the invoked action, on the render context's dispatcher,
                // as the note above requires.
                renderPresentationSource.RootVisual = render;

                // Both borders must be assigned before the two calls below, because each returns
                // without effect while its border is null.
                RenderContainer = render;
                RenderedCanvas = renderedCanvas;

                OnResolutionChanged();
                OnRendererBrushChanged();
            });
        }

        /// <summary>
        /// The brush is applied on the dispatcher that owns the rendered border, at Render
        /// priority. Content is read when the action runs, not when it is posted, and a null brush
        /// leaves the background as it is. The guard requires the brush to share that dispatcher,
        /// because an unfrozen WPF brush can only be used on its owning thread.
        /// </summary>
        protected void OnRendererBrushChanged()
        {
            if (RenderedCanvas is Border rendered)
            {
                rendered.Dispatcher.InvokeAsyncChecked(delegate
                {
                    var brush = (_activeContentInternal?.Renderer as IWpfCanvasRenderer)?.Brush;
                    if (brush is null)
                        return;

                    Guard.IsTrue(rendered.Dispatcher == brush.Dispatcher, "areDispatchersEqual");
                    rendered.Background = brush;

                }, DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// The render is fitted into Bounds. For example, with a 1920x1080 resolution and a fitted
        /// extent of 960x540 at (0,90), the container is sized 960x540 and translated by (0,90),
        /// and the scale comes out as 0.5 on both axes.
        /// </summary>
        protected void OnResolutionChanged()
        {
            var resolution = (_activeContentInternal as IHasCanvasContext)?.CanvasContext.Resolution ?? default;
            var bounds = Bounds;

            // Without content, without a context, or with a zero-size control there is nothing to
            // fit. Returning here also keeps the division below away from a zero size.
            if (resolution.IsEmpty || bounds.Size.IsEmpty)
                return;

            var renderBounds = new Extent(resolution.ToSize());
            var fittedRenderBounds = renderBounds.FitWithinBounds(Bounds);

            var scale = fittedRenderBounds.Size.ToVector() / renderBounds.Size.ToVector();
            var translate = fittedRenderBounds.TopLeft.ToVector();

            // The container is null until InitializeRender runs, and InitializeRender then calls
            // this method itself.
            if (RenderContainer is Border render)
            {
                render.Dispatcher.InvokeAsyncChecked(delegate
                {
                    render.Width = fittedRenderBounds.Width;
                    render.Height = fittedRenderBounds.Height;

                    render.RenderTransform = new TranslateTransform(translate.X, translate.Y);

                }, DispatcherPriority.Render);
            }
        }


        /// <summary>
        /// Repeated load calls are ignored. Bounds track layout from here on, and the render is
        /// initialized once content is set.
        /// </summary>
        protected void OnLoaded()
        {
            if (_isLoaded)
                return;

            _isLoaded = true;
            LayoutUpdated += HandleLayoutUpdated;
            UpdateBounds();
            InitializeRender().HandleFaulted(LogAspect.View);
        }

        /// <summary>
        /// Moves the resolution and brush handlers from the old content to the new, then refits
        /// and repaints the render, initializing it if it is not yet.
        /// </summary>
        private static void OnActiveContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not CanvasElement element)
                return;

            if ((e.OldValue as IHasCanvasContext)?.CanvasContext is { } oldContext)
                oldContext.ResolutionChanged -= element.HandleResolutionChanged;
            if ((e.OldValue as ICanvasList)?.Renderer is IBufferedCanvasRenderer oldRenderer)
                oldRenderer.BrushChanged -= element.HandleRendererBrushChanged;

            using (TimedLocker.Lock(element._syncLock))
            {
                element._activeContentInternal = e.NewValue as ICanvasList;
            }

            // The renderer builds its visual while it is referenced, so it is held as long as
            // this element shows its content.
            element._rendererReference?.Dispose();
            element._rendererReference = (e.NewValue as ICanvasList)?.Renderer?.HoldReference();

            if ((e.NewValue as IHasCanvasContext)?.CanvasContext is { } newContext)
                newContext.ResolutionChanged += element.HandleResolutionChanged;
            if ((e.NewValue as ICanvasList)?.Renderer is IBufferedCanvasRenderer newRenderer)
                newRenderer.BrushChanged += element.HandleRendererBrushChanged;

            element.OnResolutionChanged();
            element.OnRendererBrushChanged();
            element.InitializeRender().HandleFaulted(LogAspect.View);
        }

        /// <summary>
        /// Repeated unload calls are ignored. Removing the handler stops Bounds from tracking
        /// layout after unload.
        /// </summary>
        protected void OnUnloaded()
        {
            if (!_isLoaded)
                return;

            _isLoaded = false;
            LayoutUpdated -= HandleLayoutUpdated;
        }

        protected void OnBoundsChanged()
        {
            OnResolutionChanged();
        }

        private void UpdateBounds()
        {
            var currentBounds = Bounds;

            var width = (float)ActualWidth;
            var height = (float)ActualHeight;

            // Comparing with IsEquivalent on the float-narrowed sizes means a layout pass that
            // leaves the size unchanged triggers no refit.
            if (currentBounds.Width.IsEquivalent(width) &&
                currentBounds.Height.IsEquivalent(height))
                return;

            // Setting Bounds raises OnBoundsChanged, which refits the render.
            Bounds = new Extent(width, height);
        }

        #region Events

        private void CanvasElement_Unloaded(object sender, RoutedEventArgs e)
        {
            OnUnloaded();
        }

        private void CanvasElement_Loaded(object sender, RoutedEventArgs e)
        {
            OnLoaded();
        }

        private void HandleLayoutUpdated(object? sender, EventArgs e)
        {
            UpdateBounds();
        }

        private void HandleRendererBrushChanged(object? sender, EventArgs e)
        {
            OnRendererBrushChanged();
        }

        private void HandleResolutionChanged(object? sender, ValueChangeEventArgs<SizeI> e)
        {
            OnResolutionChanged();
        }

        #endregion

        #region Fields

        private bool _isLoaded;
        private bool _isRenderInitialized;
        private Extent _bounds;
        private readonly object _syncLock = new();
        private IDispatcher _dispatcher;
        private ICanvasList? _activeContentInternal;
        private IDisposable? _rendererReference;

        #endregion

        #region Properties

        public Extent Bounds
        {
            get => _bounds;
            private set
            {
                var currentBounds = _bounds;

                // An equivalent extent does not trigger OnBoundsChanged.
                if (currentBounds.IsEquivalent(value))
                {
                    return;
                }

                _bounds = value;
                OnBoundsChanged();
            }
        }

        public ICanvasList? ActiveContent
        {
            get => (ICanvasList?)GetValue(ActiveContentProperty);
            set => SetValue(ActiveContentProperty, value);
        }

        private Border? RenderedCanvas { get; set; }
        private Border? RenderContainer { get; set; }

        public System.Windows.Media.Brush? ContentBackground { get; set; }

        IDispatcher IHasDispatcher.Dispatcher => _dispatcher;

        #endregion
    }
}
