/*
 * Renders a CanvasDrawing item as a WPF visual tree. Under ContentRoot, AllContent holds the
 * Skia-backed Background layer and the child container ChildContent, followed by the Foreground
 * stroke layer and OverlayContent. OnAttached subscribes to item events and builds child visuals
 * and effect renderers from the item's current state, and OnDetaching and OnDetached undo this.
 * RenderOverride renders the children first, then asks GetRenderDrawing for the item's platform
 * drawing, clip and hit drawing; the stored HitDrawing is what GetVisualAt later hit-tests through
 * GetHitGeometry. Changes to blended, Skia-renderable items also go through InvalidateSkiaRender,
 * which dirties only the affected region of a related Skia layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Collections;
using OblaRo.Collections.Specialized;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using Color = OblaRo.Drawing.Color;
using Colors = OblaRo.Drawing.Colors;
using ImageDrawing = OblaRo.Drawing.ImageDrawing;

namespace OblaRo.Controls.Drawing
{
    public partial class CanvasDrawingVisual : ItemVisual<CanvasDrawing>
    {
        /// <summary>
        /// Child order in ContentRoot sets draw order: Background, then the child visuals, then
        /// Foreground, then OverlayContent on top. Keeping Background and ChildContent inside
        /// AllContent lets RenderOverride clip them with the item's mask without clipping the
        /// overlay.
        /// </summary>
        public CanvasDrawingVisual(CanvasDrawing item, ICanvasContext canvasContext)
            : base(item, canvasContext)
        {
            // For an item of runtime type X with Id 7 this yields "X #7".
            Name = item.GetType().Name + " #" + item.Id;
            AllContent = new ContainerVisual();
            ChildContent = new ContainerVisual();
            Foreground = new OwnedDrawingVisual(this);
            Background = new SkiaDrawingVisual(this);
            OverlayContent = new ContainerVisual();

            AllContent.Children.Add(Background);
            AllContent.Children.Add(ChildContent);
            ContentRoot.Children.Add(AllContent);
            ContentRoot.Children.Add(Foreground);
            ContentRoot.Children.Add(OverlayContent);

            // Children stays sorted by ZIndex and then Id, so later entries draw above earlier
            // ones and are hit-tested first.
            Children.Sorter = ChildComparer;
        }

        /// <summary>
        /// Image drawings contribute "ID:" plus their media barcode, and media panes contribute
        /// "MP:" plus their active media's barcode. Any other item passes an empty string.
        /// </summary>
        public override string ToString()
        {
            var activeMedia = string.Empty;

            if (Item is ImageDrawing img)
                activeMedia = "ID:" + img?.RecordSet.MediaRecord?.Barcode;
            else if (Item is MediaPane mp)
                activeMedia = "MP:" + mp.ActiveMedia?.RecordSet.MediaRecord?.Barcode;

            return this.ToDiagnostic(activeMedia, Item);
        }

        /// <summary>
        /// Hit-tests in this order: an item that ignores interaction is never hit; a masked item
        /// must be hit inside its mask before anything else, including children, is tested; then
        /// children are tried from topmost down; and only then this visual itself.
        /// </summary>
        public override TVisual? GetVisualAt<TVisual>(Extent extent, Func<TVisual, bool>? predicate = null)
            where TVisual : class 
        {
            // These start as null, so the ??= below reuses the geometry already fetched for the
            // mask check.
            Geometry hitGeometry = default!;
            Pen? hitPen = default!;
            HittablePart hitPart = default!;

            if ((Item as AnnotationDrawing)?.IsInteractionIgnored ?? false)
                return default;

            if (IsMasked)
            {
                hitGeometry = GetHitGeometry(out hitPart, out hitPen);
                if (!hitGeometry.IsHit(hitPen, extent, hitPart))
                    return default;
            }

            // Children is sorted bottom to top, so reversing it tests the visually topmost child
            // first.
            foreach (var child in Children.Reverse())
            {
                var childExtent = extent;

                if (child is ItemVisual<CanvasDrawing> itemVisual)
                    childExtent = extent.Transform(itemVisual.Item.Transforms.ToParent.Inverse);

                if (child.GetVisualAt<TVisual>(childExtent, predicate) is { } ret)
                    return ret;
            }

            if (this is not TVisual item)
                return default;

            hitGeometry ??= GetHitGeometry(out hitPart, out hitPen);

            // An empty geometry or a part of None makes this visual unhittable even when the
            // extent overlaps it.
            if (hitGeometry is not null && !hitGeometry.IsEmpty() && (predicate?.Invoke(item) ?? true) && hitPart != HittablePart.None &&
                hitGeometry.IsHit(hitPen, extent, hitPart))
                return item;

            return default;
        }

        protected void ClearEffects() =>
            RemoveEffects(EffectRenderers.Select(r => r.Effect).ToReadOnly());

        /// <summary>
        /// Creates at most one renderer per distinct effect. Effects that already have a renderer
        /// are skipped, and effect types that CreateRenderer does not know return null and are
        /// dropped without notice.
        /// </summary>
        protected void AddEffects(IReadOnlyArray<Effect> effects)
        {
            if (effects.Count == 0)
                return;

            var newEffects = new List<EffectRenderer>();

            foreach (var effect in effects.Distinct())
            {
                var renderer = GetRenderer(effect);

                if (renderer is null)
                {
                    renderer = CreateRenderer(effect);

                    if (renderer is not null)
                        newEffects.Add(renderer);
                }
            }

            // All new renderers are added and then attached while EffectRenderers' sync root is
            // held.
            using (TimedLocker.Lock(EffectRenderers.SyncRoot))
            {
                EffectRenderers.AddRange(newEffects.AsReadOnlyArray());

                foreach (var renderer in newEffects)
                    renderer.Attach();
            }
        }

        protected void RemoveEffects(IReadOnlyArray<Effect> effects)
        {
            if (effects.Count == 0)
                return;

            // An effect with no renderer is skipped. Detach runs only when the renderer was
            // actually in the list.
            foreach (var effect in effects.Distinct())
            {
                var renderer = GetRenderer(effect);

                if (renderer is null)
                    continue;

                if (EffectRenderers.Remove(renderer))
                    renderer.Detach();
            }
        }

        /// <summary>
        /// Inserts the visual into ChildContent so its position follows the sorted Children list.
        /// It walks back through earlier siblings to the nearest one already present and inserts
        /// right after it. For example, with Children [A,B,C] and ChildContent [A,C], attaching B
        /// finds A at index 0 and inserts at 1, giving [A,B,C].
        /// </summary>
        protected override bool AttachVisual(CanvasVisual visual)
        {
            var children = ChildContent.Children;

            // Removing first lets a visual that is already attached be moved to its correct
            // position.
            if (children.Contains(visual))
                children.Remove(visual);

            var mine = Children.ReadOnly;
            var myIndex = mine.IndexOf(visual);
            var childrenIndex = children.IndexOf(visual);

            for (; myIndex > 0; myIndex--)
            {
                var earlierVisual = mine[myIndex - 1];

                var previousIndex = children.IndexOf(earlierVisual);
                if (previousIndex >= 0)
                {
                    if (childrenIndex == previousIndex + 1)
                        return false;// already there...

                    children.Insert(previousIndex + 1, visual);
                    return true;
                }
            }

            // if we get here, we need to insert at the front...
            var front = 0;
            // With no earlier sibling present, it skips any leading entries that are not
            // CanvasDrawingVisuals and inserts in front of the first drawing visual.
            for (; children.Count > front && children[front] is not CanvasDrawingVisual; front++) ;

            if (childrenIndex == front)
                return false;// already there...

            children.Insert(front, visual);
            return true;
        }

        protected override bool DetachVisual(CanvasVisual visual)
        {
            // Returns false when the visual was not in ChildContent, so callers can tell whether
            // anything changed.
            var children = ChildContent.Children;

            if (!children.Contains(visual))
                return false;

            children.Remove(visual);
            return true;
        }

        /// <summary>
        /// Sets Item.RenderState on every path. Failed media returns true with both layers only
        /// cleared. A missing drawing returns false. A hidden item or hidden ancestor returns true
        /// with the layers hidden.
        /// </summary>
        protected override bool RenderOverride()
        {
            Background.Clear();
            Foreground.Clear();

            if (Item.HasFailedMedia())
            {
                Item.RenderState = CanvasDrawingRenderState.Failed;
                this.Log("Can't render; media has failed.", LogAspect.Rendering);
                return true;
            }

            // Places the whole content tree using the item's to-parent transform, so the layers
            // and children draw in item coordinates.
            ContentRoot.Transform = MediaProvider.GetPlatformTransform(Item.Transforms.ToParent, CanvasContext);

            System.Windows.Media.Drawing? visualDrawing;
            Geometry? visualClip;
            GeometryDrawing? visualHitBounds;

            // load and render child visuals, (which will determine child caching if necessary)...
            foreach (var child in Children)
                child.Render();

            // Resetting these ensures a hidden or undrawable item keeps no stale clip or hit area.
            // GetHitGeometry then returns null for it.
            HitDrawing = null;
            AllContent.Clip = null;

            if (!IsItemVisible)
            {
                Background.IsVisible = false;
                Foreground.IsVisible = false;
                // The layers are still rendered while hidden so that their previous output is
                // replaced.
                Background.Render();
                Foreground.Render();
                RenderEffects();

                Item.RenderState = CanvasDrawingRenderState.NotVisible;
                return true;
            }

            visualDrawing = GetRenderDrawing(out visualClip, out visualHitBounds);

            if (visualDrawing is null)
            {
                Background.IsVisible = false;
                Foreground.IsVisible = false;
                Background.Render();
                Foreground.Render();
                RenderEffects();

                this.Log("Can't render; no drawing", LogAspect.Rendering);
                Item.RenderState = CanvasDrawingRenderState.Failed;
                return false;
            }

            // The hit drawing stored here is what GetVisualAt tests against until the next render.
            HitDrawing = visualHitBounds;
            AllContent.Clip = visualClip;

            Background.IsVisible = true;
            Background.Background = null;
            Background.SourceDrawing = visualDrawing;

            // Only unblended items whose stroked style asks for the stroke to be drawn over
            // children get a separate Foreground copy. Foreground sits above ChildContent, so the
            // stroke then covers the children.
            if (ItemHasStrokeOverlay)
            {
                if (visualDrawing is GeometryDrawing gd)
                {
                    // The copy keeps the pen and drops the brush when both exist. An item with a
                    // brush and a pen therefore has its fill only in Background and its stroke in
                    // Foreground. With no pen, the brush is kept.
                    var g = new GeometryDrawing(gd.Pen is null ? gd.Brush : null, gd.Pen, gd.Geometry);

                    if (g.CanFreeze)
                        g.Freeze();

                    // if the item had a fill AND a stroke, this use a duplicate of its geometry minus the brush and
                    // render it atop; then the brush would only be on the underlying skia bitmap; thus forcing redraws
                    // of the item in any child would only re-draw the items brush on its child once
                    Foreground.Background = null;
                    Foreground.SourceDrawing = g;
                    Foreground.IsVisible = true;
                }
            }

            Background.Render();
            Foreground.Render();

            RenderEffects();

            Item.RenderState = CanvasDrawingRenderState.Rendered;
            return true;
        }

        /// <summary>
        /// Pushes the current state to every attached effect renderer. It always reports success.
        /// </summary>
        protected bool RenderEffects()
        {
            foreach (var renderer in EffectRenderers)
                renderer.Update();

            return true;
        }

        /// <summary>
        /// Produces the drawing to show and, through out parameters, the clip and a brushless hit
        /// drawing. It returns null with both outputs null when media failed, the item is hidden,
        /// or no platform drawing exists.
        /// </summary>
        protected virtual System.Windows.Media.Drawing? GetRenderDrawing(out Geometry? clip, out GeometryDrawing? hit)
        {
            clip = null;
            hit = null;

            if (Item.HasFailedMedia() || !Item.IsVisible)
                return null;

            var drawing = MediaProvider.GetPlatformDrawing(Item, CanvasContext);

            if (drawing is null)
                return null;

            var gd = drawing as GeometryDrawing;
            var drawingGeometry = gd?.Geometry;
            var shapeMask = Item?.Mask;

            // A mask becomes the clip. It also becomes the hit geometry with no pen, so only its
            // filled area is hittable.
            if (shapeMask is { })
                clip = MediaProvider.GetPlatformShape(shapeMask, Item, CanvasContext);

            clip?.Freeze();

            var effectiveGeometry = clip ?? drawingGeometry;
            Pen? effectivePen = default;

            if (clip is null)
                effectivePen = gd?.Pen;

            if (Item.Shape is TextBoundary tb)
            {
                // When the text boundary has no bounds yet, it is fitted to the measured text.
                // This changes the shape itself. The method returns null when the text measures
                // empty as well.
                var metrics = tb.GetTextMetrics(this);

                if (tb.Bounds.IsEmpty)
                {
                    if (metrics.Bounds.IsEmpty)
                        return null;

                    tb.FitWithinBounds(metrics.Bounds);
                }

                effectiveGeometry = new RectangleGeometry(tb.Bounds.ToRect());
                effectivePen = null;
            }

            // Non-geometry drawings are hit-tested by their bounding rectangle. This runs last, so
            // it overrides both a mask and a text rectangle for hit purposes, though the clip is
            // still returned.
            if (gd is null)
            {
                effectiveGeometry = new RectangleGeometry(drawing.Bounds);
                effectivePen = null; // can't have both
            }

            if (effectiveGeometry is not null)
            {
                // The pen and geometry are cloned and the result frozen, so the stored hit drawing
                // does not share these objects with the rendered drawing.
                hit = new GeometryDrawing(null, effectivePen?.Clone(), effectiveGeometry?.Clone()!);
                hit.Freeze();
            }

            return drawing;
        }

        /// <summary>
        /// Arrows are hittable on every part and other items use their HitMode, but a mask forces
        /// Body. Returns null when media failed, bounds are empty, or no HitDrawing exists yet, for
        /// example before the first render.
        /// </summary>
        protected Geometry? GetHitGeometry(out HittablePart hitPart, out Pen? pen)
        {
            hitPart = Item.Shape is Arrow ? HittablePart.All : Item.HitMode;
            pen = null;

            if (Item.HasFailedMedia() || Item.Bounds.IsEmpty)
                return null;

            var gd = HitDrawing;
            var geometry = gd?.Geometry;

            pen = gd?.Pen;

            if (geometry is null)
                return default;

            if (IsMasked)
                hitPart = HittablePart.Body;

            return geometry;
        }

        protected override void OnRenderInvalidated()
        {
            try
            {
                base.OnRenderInvalidated();
            }
            finally
            {
                // In the finally block, both layers are invalidated even if the base invalidation
                // throws.
                Foreground.InvalidateRender();
                Background.InvalidateRender();
            }
        }

        /// <summary>
        /// Mirrors OnDetaching: the layers attach, the item's events are bound, and the item's
        /// effects and children get their renderers and visuals.
        /// </summary>
        protected override void OnAttached()
        {
            // The layers attach before the item events are hooked up, so handlers that fire
            // afterwards find both layers attached.
            base.OnAttached();

            Foreground.OnAttached();
            Background.OnAttached();

            Item.VisibleChanged += HandleItemVisibleChanged;
            Item.ZIndexChanged += HandleItemZIndexChanged;
            Item.OpacityChanged += HandleItemOpacityChanged;
            Item.BlendModeChanged += HandleItemBlendModeChanged;
            Item.CanvasChanged += HandleItemCanvasChanged;
            Item.Style.Changed += HandleItemStyleChanged;
            Item.Effects.ItemsChanged += HandleItemEffectsChanged;
            Item.ChildCollectionChanged += HandleItemChildCollectionChanged;
            Item.ChildrenTransitionBegin += HandleItemsTransitionBegin;
            BindMedia();

            // Shape and to-parent transform changes are observed through Rx. The subscriptions are
            // kept so OnDetaching can dispose them.
            _itemChangeObserver = Observable
                .FromEventPattern(h => Item.ShapeChanged += h, h => Item.ShapeChanged -= h)
                .Subscribe(_ => HandleItemChanged(Item, EventArgs.Empty));
            _transformToParentChangeObserver = Observable
                .FromEventPattern(h => Item.Transforms.TransformToParentChanged += h, h => Item.Transforms.TransformToParentChanged -= h)
                .Subscribe(_ => HandleItemTransformChanged(Item, EventArgs.Empty));

            Opacity = Item.Style.Opacity;
            AddEffects(Item.Effects.ReadOnly);
            // Treats every current child as newly added, which builds their visuals from scratch.
            OnItemsChanged(Item.ReadOnlyChildren, ReadOnlyArray<CanvasDrawing>.Empty);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            // The subscriptions are disposed and nulled so that a later attach starts fresh.
            _itemChangeObserver?.Dispose();
            _itemChangeObserver = null;

            _transformToParentChangeObserver?.Dispose();
            _transformToParentChangeObserver = null;

            Item.VisibleChanged -= HandleItemVisibleChanged;
            Item.ZIndexChanged -= HandleItemZIndexChanged;
            Item.OpacityChanged -= HandleItemOpacityChanged;
            Item.BlendModeChanged -= HandleItemBlendModeChanged;
            Item.CanvasChanged -= HandleItemCanvasChanged;
            Item.Style.Changed -= HandleItemStyleChanged;
            Item.Effects.ItemsChanged -= HandleItemEffectsChanged;
            Item.ChildCollectionChanged -= HandleItemChildCollectionChanged;
            Item.ChildrenTransitionBegin -= HandleItemsTransitionBegin;
            UnbindMedia();

            Foreground.OnDetached();
            Background.OnDetached();
        }

        protected override void OnDetached()
        {
            base.OnDetached();

            // Children and effect renderers are discarded only after detaching is complete.
            // OnAttached rebuilds them.
            Children.Clear();
            ClearEffects();
        }

        /// <summary>
        /// Returns false when both lists are empty, and true otherwise, even if no visual actually
        /// changed. Additions are processed before removals. An item listed in both that already
        /// has a visual therefore ends up removed.
        /// </summary>
        protected virtual bool OnItemsChanged(IReadOnlyArray<CanvasDrawing> added, IReadOnlyArray<CanvasDrawing> removed)
        {
            if (added.Count == 0 && removed.Count == 0)
                return false;

            var newCount = (removed.Count + added.Count);

            Guard.IsBetween(0, int.MaxValue, newCount);
            Guard.DoesNotContainNull(added);
            Guard.DoesNotContainNull(removed);

            // Suspending rendering makes the adds and removes cause no intermediate renders.
            using (BeginRenderSuspensionScope())
            {
                if (added.Count > 0)
                {
                    var toAdd = new List<CanvasVisual>();

                    foreach (var item in added)
                    {
                        // An item that already has a child visual gets no second one.
                        var existing = this.FindFirstChild(item);

                        if (existing is null)
                        {
                            toAdd.Add(new CanvasDrawingVisual(item, CanvasContext));
                        }
                    }

                    Children.AddRange(toAdd.AsReadOnlyArray());
                }

                if (removed.Count > 0)
                {
                    var toRemove = new List<CanvasVisual>();

                    foreach (var item in removed)
                    {
                        var first = this.FindFirstChild(item);

                        if (first is not null)
                            toRemove.Add(first);
                    }

                    Children.RemoveRange(toRemove.AsReadOnlyArray());
                }
            }

            return true;
        }

        /// <summary>
        /// Removing before adding means an effect listed in both loses its old renderer and gets a
        /// new one.
        /// </summary>
        protected void OnItemEffectsChanged(ICollectionChanges<Effect> changes)
        {
            RemoveEffects(changes.Removed);
            AddEffects(changes.Added);
            InvalidateRender();
        }

        /// <summary>
        /// Only blur, drop-shadow and overlay effects get renderers. Any other effect yields null
        /// and is ignored by AddEffects.
        /// </summary>
        private EffectRenderer? CreateRenderer(Effect effect) => effect switch
        {
            BlurEffect be       => new BlurEffectRenderer(be, this),
            DropShadowEffect de => new DropShadowEffectRenderer(de, this),
            OverlayEffect oe    => new OverlayEffectRenderer(oe, this),
            _                   => null
        };

        private EffectRenderer? GetRenderer(Effect effect)
        {
            // Matches by ==. The guard expects at most one renderer per effect, which AddEffects
            // maintains by skipping effects that already have one.
            var renderers = EffectRenderers.ReadOnly.Where(r => r.Effect == effect).ToArray();
            Guard.IsCountBetween(0, 1, renderers);
            return renderers.FirstOrDefault();
        }

        private void BindMedia()
        {
            // Only image drawings raise MediaChanged, so other items bind nothing.
            if (Item is ImageDrawing id)
                id.MediaChanged += HandleMediaChanged;
        }

        private void UnbindMedia()
        {
            if (Item is ImageDrawing id)
                id.MediaChanged -= HandleMediaChanged;
        }

        private void HandleItemInteractionEnd(object? sender, EventArgs e)
        {
        }

        private void HandleItemInteractionBegin(object? sender, EventArgs e)
        {
        }

        private void HandleInteractingItemShapeChanged(object? sender, EventArgs e)
        {
        }

        private void HandleItemTransformChanged(object? sender, EventArgs e)
        {
            InvalidateRender(true);
        }

        private void HandleItemVisibleChanged(object? sender, EventArgs e)
        {
            InvalidateRender(true);
        }

        private void HandleItemEffectsChanged(object? sender, CollectionChangeEventArgs<Effect> e)
        {
            OnItemEffectsChanged(e.Changes);
        }

        /// <summary>
        /// The Background cache is dropped only when the fill's media resolution differs from the
        /// last one seen. A fill that is not a MediaBrush counts as the default size. Every media
        /// change still triggers a normal re-render.
        /// </summary>
        private void HandleMediaChanged(object? sender, EventArgs e)
        {
            var size = (Item.GetFill() as MediaBrush)?.MediaResolution ?? default;

            if (!size.IsEquivalent(_lastMediaSize))
            {
                _lastMediaSize = size;
                Background.InvalidateCache();
                Background.InvalidateRender();
            }

            InvalidateRender();
        }

        private void HandleItemOpacityChanged(object? sender, EventArgs e)
        {
            Opacity = Item.Style.Opacity;
            // Opacity is not among the tracked blend state. Resetting the stored bounds makes
            // InvalidateSkiaRender see a bounds change, unless the bounds equal the default
            // extent.
            _lastBlendedBounds = default;

            InvalidateRender();
            InvalidateSkiaRender();
        }

        private void HandleItemZIndexChanged(object? sender, EventArgs e)
        {
            // This visual's place among its siblings depends on its ZIndex, so the parent's
            // children are re-sorted.
            Parent?.Children.Sort(ChildComparer);
        }

        private void HandleItemChanged(object? sender, EventArgs e)
        {
            InvalidateRender();
            InvalidateSkiaRender();
        }

        /// <summary>
        /// Blended items are drawn into a Skia bitmap owned by another visual. This finds that
        /// visual and dirties only the area affected by the change. It does nothing unless bounds,
        /// end points (within a 0.25 offset tolerance), blend mode, predominant colour or
        /// visibility differ from the last recorded state.
        /// </summary>
        private void InvalidateSkiaRender()
        {
            var child = Item;

            if (!child.IsBlended() || !child.IsSkiaRenderable())
                // the item is not blended, or it&c is not renderable...
                return;

            var bounds = child.Bounds;
            var mode = child.Style.BlendMode;
            var color = child.Style.PredominantColor ?? Colors.Transparent;
            var visible = child.IsVisible;
            var ends = new Segment(child.Shape.Points.First(), child.Shape.Points.Last());

            var boundsChanged = !_lastBlendedBounds.IsEquivalent(bounds, Tolerance.Offset(0.25f));
            var endsChanged = !ends.IsEquivalent(_lastBlendedEnds, Tolerance.Offset(0.25f));

            if (!(boundsChanged || endsChanged || _lastBlendedMode != mode || _lastBlendedColor != color || _lastBlendedVisibility != visible))
                // state has not changed in a way that might influence the underlying render
                return;

            // The old bounds are kept for the resize strips below. The new state is recorded
            // before any Skia visual is found, so a change is recorded even when no visual is
            // found.
            var oldBounds = _lastBlendedBounds;
            _lastBlendedBounds = bounds;
            _lastBlendedMode = mode;
            _lastBlendedColor = color;
            _lastBlendedVisibility = visible;
            _lastBlendedEnds = ends;

            // find a skia visual that provides our underlying render...
            SkiaDrawingVisual? skiaVisual = default;

            // For a child of an image drawing, the Skia layer is the parent visual's Background.
            if (Item.Parent is ImageDrawing)
                skiaVisual = (Parent as CanvasDrawingVisual)?.Background;
            else if(Item.Parent is AnnotationDrawing ad && ad.Owner is CalloutAnnotation c)
            {
                // if this item is a child of a callout's annotation drawing then
                // we need to resolve the parent item & update it's shape...
                if (c.Parent is { } parent &&
                    parent.FindChildren<CanvasDrawing>(c => c.Id == Item.Id).FirstOrDefault() is { } parentChild)
                {
                    // When the callout's parent holds an item with the same Id, that item gets
                    // this shape and nothing is invalidated here.
                    parentChild.Shape = Item.Shape;
                    return;
                }

                // A callout with no parent falls back to page Id 0.
                var pageId = c.Parent?.Id ?? 0;
                
                // resolve the corresponding visual for the same content site the callout
                // page used was part of...
                skiaVisual = this
                    .FindAncestors<CanvasDrawingVisual>(a => a.Item is MediaContainer)
                    .FirstOrDefault()?
                    .FindDescendants<CanvasDrawingVisual>(d => d.Item?.Id == pageId)
                    .FirstOrDefault()?
                    .Background;
            }

            if (skiaVisual is null)
                return;

            var isRootRenderCacheInvalidated = child.IsRenderCacheInvalidated;

            // if our child is one of our siblings and hasn't been invalidated (ie we&r probably just resizing it);
            // make sure we invalidated the damage done by both the new and old shape...
            var isResize = !isRootRenderCacheInvalidated &&
                           Item.Shape is Rectangle &&
                           oldBounds.Points.Intersect(bounds.Points).Any();

            if (isResize)
            {
                // A moved top edge dirties a horizontal strip between the old and new tops,
                // spanning both widths. With tops 50 and 40 and sides 10 and 100, that is (10, 40,
                // 90, 10), inflated by 3.33.
                if (oldBounds.Top != bounds.Top)
                {
                    var l = Math.Min(oldBounds.Left, bounds.Left);
                    var r = Math.Max(oldBounds.Right, bounds.Right);

                    var t = Math.Min(oldBounds.Top, bounds.Top);
                    var b = Math.Max(oldBounds.Top, bounds.Top);

                    var bit = new Extent(l, t, r - l, b - t).Inflate(3.33f);
                    skiaVisual.InvalidateCache(bit);
                }

                // A moved left edge dirties a vertical strip between the old and new left sides,
                // covering the combined height of both bounds.
                if (oldBounds.Left != bounds.Left)
                {
                    var l = Math.Min(oldBounds.Left, bounds.Left);
                    var r = Math.Max(oldBounds.Left, bounds.Left);

                    var t = Math.Min(oldBounds.Top, bounds.Top);
                    var b = Math.Max(oldBounds.Bottom, bounds.Bottom);

                    var bit = new Extent(l, t, r - l, b - t).Inflate(3.33f);
                    skiaVisual.InvalidateCache(bit);
                }

                if (oldBounds.Right != bounds.Right)
                {
                    var l = Math.Min(oldBounds.Right, bounds.Right);
                    var r = Math.Max(oldBounds.Right, bounds.Right);

                    var t = Math.Min(oldBounds.Top, bounds.Top);
                    var b = Math.Max(oldBounds.Bottom, bounds.Bottom);

                    var bit = new Extent(l, t, r - l, b - t).Inflate(3.33f);
                    skiaVisual.InvalidateCache(bit);
                }

                if (oldBounds.Bottom != bounds.Bottom)
                {
                    var l = Math.Min(oldBounds.Left, bounds.Left);
                    var r = Math.Max(oldBounds.Right, bounds.Right);

                    var t = Math.Min(oldBounds.Bottom, bounds.Bottom);
                    var b = Math.Max(oldBounds.Bottom, bounds.Bottom);

                    var bit = new Extent(l, t, r - l, b - t).Inflate(3.33f);
                    skiaVisual.InvalidateCache(bit);
                }
            }
            else
            {
                // Otherwise the union of the old and new bounds is dirtied. Nothing is dirtied
                // when that union has zero size.
                if (!oldBounds.IsEmpty)
                    bounds = bounds.Expand(oldBounds);

                if (!bounds.Size.IsEquivalentToZero())
                {
                    // otherwise invalidate the area our item previously and now occupies...
                    bounds = bounds.Inflate(3.33f); // for antialiasing
                    skiaVisual.InvalidateCache(bounds);
                }
            }

            // The Skia layer is re-rendered immediately, not left for a later pass.
            skiaVisual.InvalidateRender(true);
            skiaVisual.Render();

            // Clearing the flag lets later changes to this item qualify as resizes until the flag
            // is set again.
            child.IsRenderCacheInvalidated = false;
        }

        private void HandleItemCanvasChanged(object? sender, EventArgs e)
        {
            // Blend mode changes, like canvas changes, only refresh the effect renderers and do
            // not touch the Skia layer.
            RenderEffects();
        }

        private void HandleItemStyleChanged(object? sender, EventArgs e)
        {
            InvalidateRender();
        }

        private void HandleItemBlendModeChanged(object? sender, EventArgs e)
        {
            RenderEffects();
        }

        /// <summary>
        /// Exceptions are logged through Handle and do not escape the event. Background is redrawn
        /// only if a blended child was removed from a Skia image item.
        /// </summary>
        private void HandleItemChildCollectionChanged(object? sender, CollectionChangeEventArgs<CanvasDrawing> e)
        {
            try
            {
                if (OnItemsChanged(e.Added, e.Removed))
                {
                    InvalidateRender(true, true);

                    if (e.Removed.Any(a => a.IsBlended() && Item.IsSkiaImage()))
                    {
                        Background?.InvalidateRender(true);
                        Background?.Render();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Handle(LogAspect.Rendering);
            }
        }

        /// <summary>
        /// Orders by ZIndex, then by Id. Visuals that are not item visuals get int.MinValue and
        /// sort first. For example, Z 2 against Z 1 compares positive, so x follows y. A tie on
        /// both values returns -1.
        /// </summary>
        private static int ChildComparer(CanvasVisual x, CanvasVisual y)
        {
            var childZX = (x as ItemVisual<CanvasDrawing>)?.Item.ZIndex ?? int.MinValue;
            var childZY = (y as ItemVisual<CanvasDrawing>)?.Item.ZIndex ?? int.MinValue;

            if (childZX == childZY)
            {
                childZX = (x as ItemVisual<CanvasDrawing>)?.Item.Id ?? int.MinValue;
                childZY = (y as ItemVisual<CanvasDrawing>)?.Item.Id ?? int.MinValue;
            }

            if (childZX == childZY)
                return -1;

            return Comparer<int>.Default.Compare(childZX, childZY);
        }

        /// <summary>
        /// Set by RenderOverride and read by GetHitGeometry.
        /// </summary>
        private GeometryDrawing? HitDrawing { get; set; }
        private CanvasDrawing? InteractionItem { get; set; }
        /// <summary>
        /// These fields hold the blend state last pushed to a Skia layer. InvalidateSkiaRender
        /// compares against them to skip redundant invalidation.
        /// </summary>
        private Extent _lastBlendedBounds;
        private BlendMode _lastBlendedMode;
        private Color _lastBlendedColor;
        private bool _lastBlendedVisibility;
        private Segment _lastBlendedEnds;
        /// <summary>
        /// The media resolution last seen by HandleMediaChanged.
        /// </summary>
        private SizeI _lastMediaSize;
        private IDisposable? _itemChangeObserver;
        private IDisposable? _transformToParentChangeObserver;

        private bool IsMasked => Item.Mask is not null;

        /// <summary>
        /// A blended item never gets the stroke overlay, and neither does an item without a stroke.
        /// </summary>
        private bool ItemHasStrokeOverlay => !Item.IsBlended() &&
                                             Item.HasStroke() &&
                                             Item.Style is StrokedStyle { DrawStrokeOverChildren: true };

        /// <summary>
        /// Read and changed by the effect methods. AddEffects locks its SyncRoot.
        /// </summary>
        private IndexedList<EffectRenderer> EffectRenderers { get; } = new();

        /// <summary>
        /// Callout annotations are not rendered by this visual.
        /// </summary>
        protected override bool CanRender => Item is not CalloutAnnotation && base.CanRender;

        /// <summary>
        /// Determines if the the associated <see cref="Item"/> and all of its
        /// ancestors are visible.
        /// </summary>
        public bool IsItemVisible => Item.IsVisible && Item.FindAncestors<CanvasDrawing>(d => !d.IsVisible).Count == 0;

        /// <summary>
        /// Holds all content, including the <see cref="Background"/> & child visuals,
        /// but NOT any <see cref="OverlayContent"/> such as editor handles.
        /// </summary>
        public ContainerVisual AllContent { get; }

        /// <summary>
        /// Contains visuals representing children
        /// </summary>
        public ContainerVisual ChildContent { get; }

        /// <summary>
        /// Renders the foreground rendering of the <see cref="CanvasVisual.Item">item</see>
        /// (ie stroke)
        /// </summary>
        public OwnedDrawingVisual Foreground { get; }

        /// <summary>
        /// Renders the <see cref="CanvasVisual.Item">item</see> to a bitmap
        /// </summary>
        public SkiaDrawingVisual Background { get; }

        /// <summary>
        /// Hosts UI like <see cref="DrawingVisual"/> adorners that appear over all visual content.
        /// </summary>
        public ContainerVisual OverlayContent { get; }

        private void HandleItemVisibleChanged(EventPattern<EventArgs> e)
        {
            InvalidateRender();
            InvalidateSkiaRender();
        }

        private void HandleItemOpacityChanged(EventPattern<EventArgs> e)
        {
            InvalidateRender();
            InvalidateSkiaRender();
        }

        /// <summary>
        /// Runs 100 ms after a transition starts. Attachment is checked after the delay, and the
        /// refresh is queued on the dispatcher. Faults from the queued work are logged rather than
        /// lost in this async void handler.
        /// </summary>
        private async void HandleItemsTransitionBegin(object? sender, TransitionEventArgs e)
        {
            await Task.Delay(100);

            if (IsAttached)
                Dispatcher
                    .InvokeAsync(
                        () =>
                        {
                            // Discards the Background cache and re-renders, so the layer is
                            // rebuilt from the children's current state.
                            Background.InvalidateCache();
                            Background.InvalidateRender(true);
                            InvalidateSkiaRender();
                            InvalidateRender(true, true);
                        })
                    .Task.HandleFaulted(LogAspect.Rendering);
        }
    }
}
