/*
 * Abstract renderer that captures through a WPF visual tree. On first reference it builds a
 * CanvasContainerVisual on the context's dispatcher, bound to the owner's canvas list, and then
 * refreshes the brush; on last reference it detaches and drops that visual. Capture searches the
 * visual for CanvasDrawingVisual children, grouped by the type of item they draw. It can hide
 * their background and foreground layers and then grabs either one image per container or one
 * image of the whole visual. Resolution changes reset the visual's transform and force a re-render
 * before the base class refreshes the brush.
 */
using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Controls.Drawing;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Point = OblaRo.Spatial.Point;
using ImageDrawing = System.Windows.Media.ImageDrawing;

namespace OblaRo.Services
{
    public abstract class WpfCanvasRenderer : BufferedCanvasRenderer, IWpfCanvasRenderer
    {
        #region -- Private Fields --

        private CanvasContainerVisual _visual;

        #endregion

        #region -- Constructors --

        public WpfCanvasRenderer(ICanvasList owner) : base(owner)
        {
        }

        #endregion

        #region -- Public Methods --

        /// <summary>
        /// Static, so one list is shared by every renderer instance.
        /// </summary>
        public static List<VisualElement> Elements { get; } = new();

        public override void InvalidateCache()
        {
            Visual?.CacheContext?.InvalidateCache(false);
        }

        /// <summary>
        /// Returns empty when no visual exists; this is checked before dispatching. The rest runs
        /// on the visual's own dispatcher at Normal priority.
        /// </summary>
        public override async Task<IReadOnlyArray<ImageDrawing>> Capture(bool clearBackground,
            bool clipToMediaBounds, bool splitLayers)
        {
            if (Visual is not {} visual)
            {
                return ReadOnlyArray<ImageDrawing>.Empty;
            }

            return await visual.Dispatcher.InvokeAsyncChecked(() =>
            {
                var backgroundVisuals = visual
                    .FindVisualChildren<CanvasDrawingVisual>(p => p.Item is Canvas)
                    .ToReadOnly();

                var canvasContainers = visual
                    .FindVisualChildren<CanvasDrawingVisual>(p => p.Item is MediaContainer)
                    .ToReadOnly();

                var mediaPaneContainers = visual
                    .FindVisualChildren<CanvasDrawingVisual>(p => p.Item is MediaPaneContainer)
                    .ToReadOnly();

                var overlayContainers = visual
                    .FindVisualChildren<CanvasDrawingVisual>(p => p.Item is OverlayContainer)
                    .ToReadOnly();

                var foregroundVisuals = visual
                    .FindVisualChildren<CanvasDrawingVisual>(p => p.Item is MediaPane)
                    .ToReadOnly();

                // Overlay containers are left out of this set, so clearBackground never hides
                // their layers.
                var allVisuals = new CompositeReadOnlyArray<CanvasDrawingVisual>(new[] { foregroundVisuals,
                    mediaPaneContainers, canvasContainers, backgroundVisuals }, true);

                var imageDrawings = new List<ImageDrawing>();
                try
                {
                    // Background and foreground layers are hidden and re-rendered before any
                    // capture; the finally block makes them visible again and re-renders, even on
                    // an early return or an exception.
                    if (clearBackground)
                    {
                        foreach (var dc in allVisuals)
                        {
                            dc.Background.IsVisible = false;
                            dc.Foreground.IsVisible = false;
                            dc.Background.Render();
                            dc.Foreground.Render();
                        }
                    }

                    var captureCanvas = visual.CanvasList?.ActiveCanvas;
                    // Split mode captures each media-pane container and then each overlay
                    // container that is a DrawingContainer, adding one drawing per container in
                    // that order. When clipping, each one uses its own foreground bounds, with no
                    // transform applied.
                    if (splitLayers)
                    {
                        var allContainers = new List<CanvasDrawingVisual>();
                        allContainers.AddRange(mediaPaneContainers);
                        allContainers.AddRange(overlayContainers);
                        foreach (var v in allContainers)
                        {
                            if (v.Item is DrawingContainer drawingContainer)
                            {
                                Extent? itemBounds = null;
                                if (clipToMediaBounds)
                                {
                                    itemBounds = drawingContainer.GetForegroundBounds();
                                }

                                // Each capture is preceded by invalidating that visual's cache.
                                v?.CacheContext?.InvalidateCache(false);
                                var imageDrawing = v?.Capture(itemBounds);

                                if (imageDrawing is not null)
                                {
                                    // Freezing when possible lets callers use the drawing off the
                                    // dispatcher thread; drawings that can't be frozen are still
                                    // returned.
                                    if (imageDrawing.CanFreeze)
                                    {
                                        imageDrawing.Freeze();
                                    }
                                    imageDrawings.Add(imageDrawing);
                                }
                            }
                        }
                    }
                    else if (captureCanvas is not null)
                    {
                        Extent? captureBounds = null;
                        if (clipToMediaBounds)
                        {
                            // As in the split branch, but here the foreground bounds are mapped
                            // into the parent space with Transforms.ToParent; without clipping,
                            // the whole context resolution is captured from the origin.
                            captureBounds = captureCanvas.GetForegroundBounds()
                                .Transform(captureCanvas.Transforms.ToParent);
                        }
                        else
                        {
                            captureBounds = new Extent(Point.Origin, captureCanvas.CanvasContext.Resolution.ToSize());
                        }

                        visual?.CacheContext?.InvalidateCache(false);
                        var imageDrawing = visual?.Capture(captureBounds);
                        if (imageDrawing is not null)
                        {
                            if (imageDrawing.CanFreeze)
                            {
                                imageDrawing.Freeze();
                            }
                            imageDrawings.Add(imageDrawing);
                        }
                    }
                    else
                    {
                        // With no active canvas and no split request, nothing is captured; the
                        // finally block still restores the layers.
                        return ReadOnlyArray<ImageDrawing>.Empty;
                    }

                    return imageDrawings.AsReadOnlyArray();
                }
                finally
                {
                    if (clearBackground)
                    {
                        foreach (var dc in allVisuals)
                        {
                            dc.Background.IsVisible = true;
                            dc.Foreground.IsVisible = true;
                            dc.Background.Render();
                            dc.Foreground.Render();
                        }
                    }
                }
            }, DispatcherPriority.Normal);
        }

        #endregion

        #region -- Protected Methods --

        /// <summary>
        /// The container visual is created on the canvas context's dispatcher, which owns it and
        /// the brush built from it, and shows the owner's canvases.
        /// </summary>
        protected override void OnFirstReferenceAdded(System.Threading.CancellationToken token)
        {
            // The base call subscribes to resolution changes first. The visual is then built
            // without blocking: creation and the brush refresh run as one task whose faults go to
            // HandleFaulted.
            base.OnFirstReferenceAdded(token);

            async Task CreateVisual()
            {
                await CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
                {
                    // Reuses an existing visual. Because OnLastReferenceRemoved clears the field,
                    // every reference cycle after the first builds a new one.
                    _visual ??= new CanvasContainerVisual(CanvasContext) { CanvasList = Owner };
                    _visual.RefreshContent(refreshAll: true);
                });

                // Awaited after the dispatcher work, so the brush refresh sees the visual that was
                // just created.
                await RefreshBrush();
            }

            CreateVisual().HandleFaulted();
        }

        protected override void OnLastReferenceRemoved()
        {
            // The visual lets go of the canvas list; a later first reference builds a new one.
            if (_visual is { } visual)
            {
                // Cleared at once so Visual returns null right away; the detach itself is queued
                // on the dispatcher that owns the visual and is not awaited.
                _visual = null;
                CanvasContext.Dispatcher.InvokeAsyncChecked(() => { visual.CanvasList = null; }).HandleFaulted();
            }

            base.OnLastReferenceRemoved();
        }

        protected override void OnResolutionChanged()
        {
            // With no visual or an empty resolution, nothing happens, including the base brush
            // refresh.
            if (Visual is not {} container ||
                CanvasContext.Resolution.IsEmpty)
            {
                return;
            }

            // Drops any transform on the container and invalidates its rendering with both flags
            // set, before the base class refreshes the brush.
            container.Transform = null;
            container.InvalidateRender(true, true);

            base.OnResolutionChanged();
        }

        #endregion

        #region -- Properties --

        /// <summary>
        /// The setter is protected, and nothing in this class assigns it.
        /// </summary>
        public VisualElement VisualElement { get; protected set; }

        public CanvasContainerVisual Visual => _visual;

        #endregion
    }
}
