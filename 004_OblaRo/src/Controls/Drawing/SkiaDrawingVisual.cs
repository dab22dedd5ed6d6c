/*
 * Renders Skia-capable drawings into a WPF WriteableBitmap back buffer and then draws that bitmap
 * into the visual. There are three such drawings: image pages, callout annotations on a page, and
 * scrolling transcript text. OnRender picks a path by item type. GetRenderInfo works out the pixel
 * resolution, downscaled to a pixel-count limit, and whether anything changed since the last
 * render. GetTarget supplies the bitmap, reusing one from a static cache shared by all instances.
 * PreparePage and PrepareText then draw into the locked back buffer and mark a dirty rectangle.
 * Callout visuals own no bitmap: they borrow their page visual's bitmap, and the page re-renders
 * them after each redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using SkiaSharp;
using ImageDrawing = OblaRo.Drawing.ImageDrawing;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Controls.Drawing
{
    public class SkiaDrawingVisual : OwnedDrawingVisual
    {
        #region Fields

        /// <summary>
        /// Holds bitmaps handed back by detached visuals. GetTarget takes a matching bitmap out
        /// under SyncRoot. OnDetached keeps the cache at no more than 21 entries by evicting
        /// smaller bitmaps.
        /// </summary>
        private static readonly IndexedList<WriteableBitmap> _bitmapCache = new();

        /// <summary>
        /// For a callout visual this is the page visual's bitmap, assigned in GetTarget, not one
        /// this visual allocated.
        /// </summary>
        private WriteableBitmap _bitmap;
        private CanvasDrawingVisual _pageVisual;
        /// <summary>
        /// Together with the next two fields, this records the last rendered state; GetRenderInfo
        /// compares against it to decide whether the surface changed.
        /// </summary>
        private SizeI _renderedImageSize;
        private float _renderedRotation;
        private bool _renderedVisibility;
        /// <summary>
        /// While false, the next GetRenderInfo reports a change even if nothing else differs.
        /// InvalidateRender(true) sets it to false, and recording a change sets it back to true.
        /// </summary>
        private bool _childRenderValid;

        #endregion

        #region Properties

        public CanvasDrawing Item {get;}
        public new CanvasDrawingVisual Owner => (CanvasDrawingVisual)base.Owner;

        /// <summary>
        /// Pending dirty areas in item units (media size or item bounds). Their union bounds are
        /// scaled to pixels for the dirty rectangle. When the collection is empty, the prepare
        /// methods treat the whole item as dirty.
        /// </summary>
        private ExtentCollection InvalidatedRegions { get; } = new();

        #endregion

        #region Constructors

        public SkiaDrawingVisual(CanvasDrawingVisual owner) : base(owner, owner.CanvasContext)
        {
            Item = owner.Item;
            VisualBitmapScalingMode = BitmapScalingMode.HighQuality;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The diagnostic text includes the barcode only for image drawings whose media record has
        /// one.
        /// </summary>
        public override string ToString() => this.ToDiagnostic(Item is ImageDrawing {RecordSet.MediaRecord.Barcode: {} barcode} ? barcode : null);

        public override void OnDetached()
        {
            base.OnDetached();

            _pageVisual = null;

            var bitmap = _bitmap;

            // Cache the bitmap, if possible
            if (bitmap is not null)
            {
                // A callout's _bitmap is the page visual's bitmap, so it is not added to the cache
                // here.
                if (Item is AnnotationDrawing {Owner: CalloutAnnotation})
                {
                    // No need to cache callout canvas visual annotations (content is not cached)
                }
                else
                {
                    var cache = _bitmapCache.ReadOnly;

                    // Reduce the cache size
                    if (_bitmapCache.Count > 20)
                    {
                        var inferior = cache
                            .Where(c => c.CheckAccess() && c.PixelHeight < bitmap.PixelHeight)
                            .OrderBy(c => c.PixelHeight)
                            .FirstOrDefault();

                        if (inferior != null)
                        {
                            _bitmapCache.Remove(inferior);
                        }
                        else
                        {
                            // Don't cache (for now)
                            bitmap = null;
                        }
                    }

                    // Cache the bitmap
                    if (bitmap is not null)
                    {
                        _bitmapCache.Add(bitmap);
                    }
                }
            }

            // Drops the bitmap reference and pending regions, so a reattached visual gets its
            // bitmap again through GetTarget.
            Clear(true);
        }

        /// <summary>
        /// Unlike detaching, this keeps the bitmap and pending regions so the next render can reuse
        /// them.
        /// </summary>
        public override void Clear()
        {
            Clear(false);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Passing an extent queues it, and zero-size extents are ignored. Passing null discards
        /// all pending regions; that alone does not mark the surface as changed, because
        /// regionsChanged in GetRenderInfo only looks at a non-empty collection.
        /// </summary>
        public void InvalidateCache(Extent? bounds = null)
        {
            if (bounds is {} extent)
            {
                if (!extent.Size.IsEquivalentToZero())
                {
                    InvalidatedRegions.Add(extent);
                }
            }
            else
            {
                InvalidatedRegions.Clear();
            }
        }

        /// <summary>
        /// Passing true forces the next GetRenderInfo to report a changed surface, which makes the
        /// prepare methods redraw even when resolution, rotation and visibility are unchanged.
        /// </summary>
        public void InvalidateRender(bool invalidateChildren)
        {
            if (invalidateChildren)
            {
                _childRenderValid = false;
            }
            InvalidateRender();
        }

        #endregion

        #region Helpers

        protected void Clear(bool clearCache)
        {
            base.Clear();

            if (clearCache)
            {
                InvalidatedRegions.Clear();
                _bitmap = null;
            }
        }

        /// <summary>
        /// Exceptions from any render path are logged and swallowed, so a failed render does not
        /// propagate to the caller.
        /// </summary>
        protected override void OnRender()
        {
            try
            {
                if (!Item.IsSkiaRenderable())
                {
                    base.OnRender();
                }
                else switch (Item)
                {
                    // Callouts take the page path, but RenderPage's page variable is null for
                    // them, so they only present the page's shared bitmap.
                    case AnnotationDrawing {Owner: CalloutAnnotation}: // Render image of canvas visual
                    case ImageDrawing:                                 // Render video frame
                        RenderPage();
                        break;
                    case ScrollingTextDrawing text: // Render transcript text
                        RenderTranscriptText();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The order is: compute the render info, pick the target bitmap, redraw the bitmap (pages
        /// only), draw it into this visual, then refresh the callouts on the page.
        /// </summary>
        private void RenderPage()
        {
            var page = Item as ImageDrawing;

            var info = GetRenderInfo();

            // GetRenderInfo has already stored the new state by this point, so returning here does
            // not lose a pending change.
            if (!info.IsValid || !info.HasSurfaceChanged)
            {
                return;
            }

            if (!Item.IsSkiaImage() || Item.GetFill() is not MediaBrush)
            {
                return;
            }

            // GetTarget may replace info so that it matches the actual pixel size of the bitmap
            // chosen.
            var target = GetTarget(ref info);

            if (target is null)
            {
                return;
            }

            if (page is not null)
            {
                PreparePage(page, info, target);
            }

            // The bitmap is drawn at the logical size, the media size for pages, so a downscaled
            // bitmap is stretched back using the HighQuality scaling mode set in the constructor.
            var drawingRect = new Extent(Point.Origin, info.Size).ToRect();

            using (var context = RenderOpen())
            {
                context.DrawImage(target, drawingRect);
            }

            // After the page bitmap has changed, each callout's background visual is invalidated
            // and rendered at once so it shows the new pixels.
            if (page is not null && page.Children.Any(c => c is CalloutAnnotation))
            {
                var callouts    = FindCalloutVisuals(page);
                var overlapping = InvalidatedRegions.Bounds;

                // Invalidate the callout visuals since the page has been re-rendered.
                foreach (var callout in callouts)
                {
                    callout.Background.InvalidateRender(true);
                    callout.Background.Render();
                }
            }
        }

        /// <summary>
        /// Follows the same path as RenderPage but draws through PrepareText and has no callouts to
        /// refresh.
        /// </summary>
        private void RenderTranscriptText()
        {
            var transcriptDrawing = Item as ScrollingTextDrawing;

            var info = GetRenderInfo();

            if (!info.IsValid || !info.HasSurfaceChanged)
            {
                return;
            }

            var target = GetTarget(ref info);

            if (target is null)
            {
                return;
            }

            if (transcriptDrawing is not null)
            {
                PrepareText(transcriptDrawing, info, target);
            }

            var drawingRect = new Extent(Point.Origin, info.Size).ToRect();

            using (var context = RenderOpen())
            {
                context.DrawImage(target, drawingRect);
            }
        }

        /// <summary>
        /// Callouts borrow the page visual's bitmap and get null when no page visual is found,
        /// which skips rendering. Image and text items keep their current bitmap unless it is
        /// missing or too small in either dimension, so a larger bitmap stays in use.
        /// </summary>
        private WriteableBitmap GetTarget(ref RenderInfo info)
        {
            var bitmap     = _bitmap;
            var reallocate = false;
            var width      = info.ImageInfo.Width;
            var height     = info.ImageInfo.Height;

            switch (Item)
            {
                case AnnotationDrawing {Owner: CalloutAnnotation callout}:
                    bitmap  = FindPageVisual(callout)?.Background?._bitmap;
                    _bitmap = bitmap;
                    break;
                case ImageDrawing when bitmap is null || width > bitmap.PixelWidth || height > bitmap.PixelHeight:
                case ScrollingTextDrawing when bitmap is null || width > bitmap.PixelWidth || height > bitmap.PixelHeight:
                {
                    // Pending regions are dropped because the new or reused bitmap holds none of
                    // the previous content.
                    InvalidatedRegions.Clear();
                    var scaleTolerance = 1.5f;

                    // Find an appropriately sized (or slightly larger), unused bitmap from the shared cache
                    using (TimedLocker.Lock(_bitmapCache.SyncRoot))
                    {
                        // With scaleTolerance 1.5, a request for 800x600 accepts cached bitmaps
                        // from 800 to 1200 px wide and from 600 to 900 px high; the first match
                        // wins.
                        bitmap = _bitmapCache
                            .Where(b =>
                                b.CheckAccess() &&
                                width <= b.PixelWidth &&
                                width * scaleTolerance >= b.PixelWidth &&
                                height <= b.PixelHeight &&
                                height * scaleTolerance >= b.PixelHeight )
                            .FirstOrDefault();

                        if (bitmap != null)
                        {
                            _bitmapCache.Remove(bitmap);
                            // Marks a reused bitmap so that its stale contents are cleared before
                            // drawing.
                            reallocate = true;
                        }
                    }

                    // Mark the whole backbuffer of a reused bitmap as dirty
                    if (bitmap?.TryLock(new Duration(TimeSpan.FromMilliseconds(10))) == true)
                    {
                        bitmap.AddDirtyRect(new Int32Rect(0, 0, (int)bitmap.Width, (int)bitmap.Height));
                        bitmap.Unlock();
                    }

                    // Allocate a new bitmap (if one wasn't found in the cache)
                    if (bitmap is null)
                    {
                        // Pbgra32 matches the Bgra8888 premultiplied SKImageInfo that RenderInfo
                        // builds.
                        bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                    }

                    _bitmap = bitmap;
                    break;
                }
            }

            if (bitmap is null)
            {
                return null;
            }

            var size    = info.Resolution;
            var wSize   = new SizeI(bitmap.PixelWidth, bitmap.PixelHeight);

            // If bitmap was:
            // 1) reallocated
            // 2) its size doesn't match the requested resolution
            // Then redraw should be performed, starting with a cleared image buffer (no artifacts)
            if (reallocate || size != wSize)
            {
                var scale = (wSize.ToSize() / size.ToSize()).ToVector();
                info = new RenderInfo(wSize, info.Size, info.DownscaleFactor, scale, true, reallocate);
            }

            return bitmap;
        }

        /// <summary>
        /// Draws the transcript into the bitmap. It scales from item bounds to pixels and marks
        /// only the scaled pending region as dirty, or the whole bitmap when it was cleared.
        /// </summary>
        private void PrepareText(ScrollingTextDrawing transcriptDrawing, RenderInfo info, WriteableBitmap target)
        {
            if (target is null)
            {
                return;
            }

            var resolution = info.Resolution.ToSize();
            var size       = info.Size;

            if (resolution.IsEmpty || size.IsEmpty)
            {
                return;
            }

            // Because info.Resolution may now be the bitmap's own size, this scale makes the
            // drawing fill the whole bitmap. Example: 400x300 bounds on a 1000x750 bitmap gives
            // 2.5.
            var scale = (resolution / size).ToVector();
            var extent = InvalidatedRegions.Bounds;

            if (extent.IsEmpty)
            {
                extent = new Extent(Point.Origin, size);
            }

            // Apply resolution scaling to the extent.
            extent = extent.Scale(scale);

            // If the lock is not obtained within 10 ms, nothing is drawn this pass and pending
            // regions remain.
            if (target.TryLock(new Duration(TimeSpan.FromMilliseconds(10))))       // Bitmap backbuffer may be cleared.
            {
                try
                {
                    // Note: On Windows, any change to the PixelFormat will result in memory allocation.
                    //       Try not to change pixel format between each frame/page...
                    using (var surface = SKSurface.Create(info.ImageInfo, target.BackBuffer, target.BackBufferStride))
                    {
                        if (surface is null)
                        {
                            Log.Error($"Failed to create surface for rendering (size is {info.ImageInfo.Width}x{info.ImageInfo.Height})");
                            return;
                        }

                        // Note: It is not possible to clear only the regions that changed since the
                        //       bitmap is double-buffered and need the entire image to be redrawn
                        if (!Owner.IsItemVisible)
                        {
                            // When the item is hidden, the whole bitmap is cleared and left empty;
                            // pending regions are not cleared on this path.
                            extent = new Extent(0, 0, info.ImageInfo.Width, info.ImageInfo.Height);
                            surface.Canvas.Clear();
                        }
                        else
                        {
                            if (info.ClearSurfaceTarget)
                            {
                                extent = new Extent(0, 0, info.ImageInfo.Width, info.ImageInfo.Height);
                                InvalidatedRegions.Clear();
                                surface.Canvas.Clear();
                            }

                            // The canvas matrix is saved, scaled to pixels only for drawing the
                            // item, and restored afterwards.
                            var matrix = surface.Canvas.TotalMatrix;

                            surface.Canvas.Scale((float)scale.X, (float)scale.Y);

                            // If drawing reports failure, the method leaves before clearing
                            // regions or adding a dirty rectangle; the finally block still
                            // unlocks.
                            if (!surface.Canvas.DrawUntransformed(Item, InvalidatedRegions))        // Draw the diagram!
                            {
                                return;
                            }

                            surface.Canvas.SetMatrix(ref matrix);
                            InvalidatedRegions.Clear();
                        }
                    }

                    // Truncate rectangle dimensions to fit within image boundaries
                    extent = extent.Truncate(
                        new Extent(0, 0, (float)info.ImageInfo.Width, (float)info.ImageInfo.Height));

                    // The bounds parameter to this method must be in pixel units (they are measured from backbuffer).
                    // Note: Is is necessary to scale the extent according to the 'resolution' to get a true
                    //       rendering rectangle (in device pixels).
                    target.AddDirtyRect(new Int32Rect(
                        extent.Left.ToInt32(),
                        extent.Top.ToInt32(),
                        extent.Width.ToInt32(),
                        extent.Height.ToInt32()));
                }
                finally
                {
                    target.Unlock();        // ...so we need to make sure we unlock *all* paths!
                }
            }
        }

        /// <summary>
        /// Like PrepareText, but it scales from the media brush's size. A hidden item and a
        /// requested clear share one branch, and both also discard the pending regions.
        /// </summary>
        private void PreparePage(ImageDrawing page, RenderInfo info, WriteableBitmap target)
        {
            if (target is null || page.GetFill() is not MediaBrush brush)
            {
                return;
            }

            var resolution = info.Resolution.ToSize();
            var size       = brush.MediaSize;

            if (resolution.IsEmpty || size.IsEmpty)
            {
                return;
            }

            var scale = (resolution / size).ToVector();
            var extent = InvalidatedRegions.Bounds;

            if (extent.IsEmpty)
            {
                extent = new Extent(Point.Origin, size);
            }

            // Apply resolution scaling to the extent.
            extent = extent.Scale(scale);

            if (target.TryLock(new Duration(TimeSpan.FromMilliseconds(10))))       // Bitmap backbuffer may be cleared.
            {
                try
                {
                    // Note: On Windows, any change to the PixelFormat will result in memory allocation.
                    //       Try not to change pixel format between each frame/page...
                    using (var surface = SKSurface.Create(info.ImageInfo, target.BackBuffer, target.BackBufferStride))
                    {
                        if (surface is null)
                        {
                            Log.Error($"Failed to create surface for rendering (size is {info.ImageInfo.Width}x{info.ImageInfo.Height})");
                            return;
                        }

                        var isVisible = Owner.IsItemVisible;

                        // Note: It is not possible to clear only the regions that changed since the
                        //       bitmap is double-buffered and need the entire image to be redrawn
                        if (!isVisible || info.ClearSurfaceTarget)
                        {
                            extent = new Extent(0, 0, info.ImageInfo.Width, info.ImageInfo.Height);
                            surface.Canvas.Clear();
                            InvalidatedRegions.Clear();
                        }

                        if (isVisible)
                        {
                            var matrix = surface.Canvas.TotalMatrix;

                            surface.Canvas.Scale((float)scale.X, (float)scale.Y);

                            if (!surface.Canvas.DrawUntransformed(Item, InvalidatedRegions))        // Draw the diagram!
                            {
                                return;
                            }

                            surface.Canvas.SetMatrix(ref matrix);
                            InvalidatedRegions.Clear();
                        }
                    }

                    // Truncate rectangle dimensions to fit within image boundaries
                    extent = extent.Truncate(
                        new Extent(0, 0, (float)info.ImageInfo.Width, (float)info.ImageInfo.Height));

                    // The bounds parameter to this method must be in pixel units (they are measured from backbuffer).
                    // Note: Is is necessary to scale the extent according to the 'resolution' to get a true
                    //       rendering rectangle (in device pixels).
                    target.AddDirtyRect(new Int32Rect(
                        extent.Left.ToInt32(),
                        extent.Top.ToInt32(),
                        extent.Width.ToInt32(),
                        extent.Height.ToInt32()));
                }
                finally
                {
                    target.Unlock();        // ...so we need to make sure we unlock *all* paths!
                }
            }
        }

        /// <summary>
        /// Returning default gives a zero size, so IsValid is false and the caller skips rendering.
        /// Text items always report a change and leave the stored state untouched. Callouts report
        /// no render while being stretched, and report a change when the page now uses a different
        /// bitmap from the one they hold.
        /// </summary>
        private RenderInfo GetRenderInfo()
        {
            if (Item is CalloutAnnotation)
            {
                return default;
            }

            var pageChanged = false;

            // Determine if page has changed (i.e., because of page scrolling / virtualization)
            switch (Item)
            {
                case ScrollingTextDrawing:
                    var bounds      = Item.Bounds;
                    var pixelBounds = Item.Bounds.Transform(Item.Transforms.ToResolution);

                    return new RenderInfo(
                        new SizeI(pixelBounds.Width.ToInt32(), pixelBounds.Height.ToInt32()),
                        bounds.Size, 1, new Vector(1), true, false);
                case AnnotationDrawing {Owner: CalloutAnnotation annotation}:
                    if (Item.IsInteracting && Item.CurrentInteraction is StretchInteraction)
                    {
                        return default;
                    }

                    var source = FindPageVisual(annotation)?.Background?._bitmap;

                    if (source != null && _bitmap != null && source != _bitmap)
                    {
                        pageChanged = true;
                    }
                    break;
            }

            if (!Item.IsSkiaImage() || Item.GetFill() is not MediaBrush brush)
            {
                return default;
            }

            var originalResolution  = brush.MediaResolution;

            // Media under 1 pixel in either dimension is not rendered.
            if (originalResolution.Width < 1 || originalResolution.Height < 1)
            {
                return default;
            }

            // Determine if the surface needs to be downsampled.
            var isAvaloniaXpf = Globals.Platform.Runtime.IsAvaloniaXpf;

            var factor = 1.0f;
            var resolution = originalResolution;

            // Note: Skia surfaces require ~4 bytes per pixel (Pbgra32), so very large images can exhaust memory.
            //       Only the surface resolution is downsampled, not the final image resolution.
            var limit = Item?.CanvasContext?.Settings.MediaMaxPixelCount ?? 12_000_000;

            // Forcefully reduce resolution when running on an Xpf platform because image visual changes (ex. image scrolling) cause native crashes
            if (isAvaloniaXpf)
            {
                limit = 1_000_000;
            }

            // The reduced size is used only when ScaleToArea reports a factor below 1; otherwise
            // the media's own resolution is kept. The limit defaults to 12,000,000 pixels when the
            // settings give none.
            var resized = originalResolution.ScaleToArea(limit, out var scaleFactor);

            if (scaleFactor < 1.0f)
            {
                // Resolution was reduced
                resolution = resized;
                factor     = scaleFactor;
            }

            var rotation    = brush.Rotation;

            // Determine if anything has changed...
            var resolutionChanged   = !_renderedImageSize.IsEquivalent(resolution, Tolerance.Offset(1));
            var rotationChanged     = !_renderedRotation.IsEquivalent(rotation, Tolerance.Offset(0.1f));
            var visibilityChanged   = _renderedVisibility != Owner.IsItemVisible;
            var regionsChanged      = !InvalidatedRegions.IsEmpty;

            var hasSurfaceChanged   = pageChanged || !_childRenderValid ||
                resolutionChanged || rotationChanged || visibilityChanged || regionsChanged;

            var info = new RenderInfo(resolution, brush.MediaSize, factor, new Vector(1), hasSurfaceChanged, false);

            // The stored state is updated only when a change is reported, so the next call
            // compares against what was actually drawn.
            if (hasSurfaceChanged)
            {
                _renderedRotation  = rotation;
                _renderedImageSize = resolution;
                _renderedVisibility = Owner.IsItemVisible;
                _childRenderValid  = true;
            }

            return info;
        }

        /// <summary>
        /// The result is cached by page id and a parent-less callout uses id 0. The lookup searches
        /// the nearest MediaContainer ancestor's descendants; a null result is not kept, so the
        /// next call searches again.
        /// </summary>
        private CanvasDrawingVisual FindPageVisual(CalloutAnnotation callout)
        {
            var pageId = callout.Parent?.Id ?? 0;
            
            if (_pageVisual?.Item?.Id == pageId)
            {
                return _pageVisual;
            }

            return _pageVisual =
                Owner.FindAncestors<CanvasDrawingVisual>(a => a.Item is MediaContainer)
                    .FirstOrDefault()
                    ?.FindDescendants<CanvasDrawingVisual>(d => d.Item?.Id == pageId)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Returns every visual under the nearest MediaContainer ancestor whose annotation's owner
        /// belongs to this page, or an empty list when there is no such ancestor.
        /// </summary>
        private IReadOnlyList<CanvasDrawingVisual> FindCalloutVisuals(ImageDrawing page)
        {
            var pageId = page?.Id ?? 0;
            var callouts = Owner
                .FindAncestors<CanvasDrawingVisual>(a => a.Item is MediaContainer)
                .FirstOrDefault()
                ?.FindDescendants<CanvasDrawingVisual>(d => d.Item is AnnotationDrawing {Owner.Parent.Id: var id} && id == pageId);

            return callouts ?? ReadOnlyArray<CanvasDrawingVisual>.Empty;
        }

        #endregion

        #region RenderInfo

        /// <summary>
        /// An immutable bundle of the pixel resolution, the logical size and the flags passed from
        /// GetRenderInfo and GetTarget to the prepare methods. ImageInfo is always Bgra8888
        /// premultiplied at the given resolution.
        /// </summary>
        private readonly struct RenderInfo
        {
            public RenderInfo(SizeI resolution, Size size, float downscaleFactor, Vector surfaceScale,
                bool hasSurfaceChanged, bool clearSurfaceTarget)
            {
                ImageInfo         = new SKImageInfo(resolution.Width, resolution.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                Resolution        = resolution;
                Size              = size;
                DownscaleFactor   = downscaleFactor;
                SurfaceScale      = surfaceScale;
                HasSurfaceChanged = hasSurfaceChanged;
                ClearSurfaceTarget  = clearSurfaceTarget;
            }

            /// <summary>
            /// Requires a logical size above 1 in both dimensions; a default instance fails this
            /// check.
            /// </summary>
            public bool IsValid => Size.Width > 1 && Size.Height > 1;
            public bool HasSurfaceChanged {get;}
            public SizeI Resolution {get;}
            public Size Size {get;}
            public SKImageInfo ImageInfo {get;}

            public float DownscaleFactor {get;}
            public Vector SurfaceScale {get;}
            public bool ClearSurfaceTarget { get; }
        }

        #endregion
    }
}
