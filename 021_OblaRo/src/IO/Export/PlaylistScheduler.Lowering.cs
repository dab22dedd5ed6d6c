/*
 * Lowers composition visuals into the flat list of VisualElement entries that an export plays
 * back. Partner videos become a companion video or a held frame. A container's pieces become
 * cached stills, with rasterized animation snippets spliced in over their active spans. Callouts
 * become a cropped, masked slice of the source video plus an optional rasterized interior.
 * Backgrounds become a full-length image or a packed colour. The small scope classes carry the
 * state that predicates and helpers need, and the string-keyed still cache lets identical content,
 * at the same resolution and area, be rasterized only once.
 */
using System.Collections.Immutable;
using System.Globalization;
using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Graphics.Media;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public partial class PlaylistScheduler : IPlaylistScheduler
{
    private sealed partial class LoweringScope
    {
        /// <summary>
        /// Marks the partner consumed before anything can return or throw, so even a companion
        /// without motion video is not lowered again elsewhere. Then it emits one element per
        /// visibility interval.
        /// </summary>
        internal void LowerPartner(Visual partner)
        {
            consumed.Add(partner.Id);

            // The result is ignored; an unfound descriptor is only used on the non-companion path,
            // where it falls to the throwing arm of the switch.
            partner.Key.TryGetMediaDescriptor(out var descriptor);

            var area = LoweredBounds(partner);

            // A companion for the same key supplies live video starting at each interval's begin
            // instead of a frozen frame.
            if (companionsByKey.TryGetValue(partner.Key, out var companion))
            {
                // Companions without motion video yield nothing, and the partner is simply dropped
                // from the output.
                if (!companion.Info.HasMotionVideo())
                    return;

                foreach (var interval in GetVisibilityIntervals(composition, partner, clipBegin, outputDuration))
                    visuals.Add(new VisualElement
                    {
                        Source = companion.SourceFrom(interval.Begin),
                        Lifetime = interval,
                        Bounds = area,
                        Opacity = GetOpacityProperty(composition, partner, clipBegin, outputDuration, interval),
                        Layout = LayoutMode.Stretch,
                        RotationDegrees = companion.RotationDegrees,
                        SourceViewport = GetSourceViewport(composition, partner.Key)
                    });
            }
            else
            {
            // Without a companion the partner is held as one still frame. For a clip that frame is
            // the clip's range begin; for a whole audiovisual file it is time zero. Any other
            // descriptor, or none, throws.
            var (mediaPath, sourceTime) = descriptor switch
            {
                MediaDescriptor.Clip clip        => (clip.Path, clip.TimeRange.Begin),
                MediaDescriptor.Audiovisual video => (video.Path, TimeSpan.Zero),
                _                                 => throw new NotSupportedException(
                    $"'{partner.Key.Value}' is not a video the export can hold a frame of.")
            };

            // Every interval shows the same frame, so the source time does not advance with the
            // interval.
            foreach (var interval in GetVisibilityIntervals(composition, partner, clipBegin, outputDuration))
                visuals.Add(new VisualElement
                {
                    Source = new MediaSource.VideoFrame(mediaPath, sourceTime),
                    Lifetime = interval,
                    Bounds = area,
                    Opacity = GetOpacityProperty(composition, partner, clipBegin, outputDuration, interval),
                    Layout = LayoutMode.Stretch,
                    RotationDegrees = descriptor.GetRotationDegrees(),
                    SourceViewport = GetSourceViewport(composition, partner.Key)
                });
            }
        }

        /// <summary>
        /// Uses the plan's paint order relative to the driver visual; PaintsAfterDriver is its
        /// exact complement.
        /// </summary>
        internal bool PaintsBeforeDriver(Visual p) => plan.PaintsBefore(p, driverVisual);

        internal bool PaintsAfterDriver(Visual p) => !plan.PaintsBefore(p, driverVisual);

        /// <summary>
        /// Orders only by paint index; the effect kind plays no part, so two entries for one visual
        /// compare equal.
        /// </summary>
        internal int ComparePaintOrder((Visual Visual, PlaylistScheduler.EffectKind Kind) a,
(Visual Visual, PlaylistScheduler.EffectKind Kind) b) => plan.PaintIndex(a.Visual.Id).
            CompareTo(plan.PaintIndex(b.Visual.Id));
    }

    /// <summary>
    /// Holds one container and its lowering scope, so container-level helpers can reach the canvas,
    /// composition and output list.
    /// </summary>
    private sealed class ContainerScope
    {
        public Visual container;
        public PlaylistScheduler.LoweringScope scope;

        internal bool IsOtherPlayable(Visual v) => v.Id != container.Id && IsPlayable(v);

        internal string ContentKey(Extent contentArea) =>
            string.Create(CultureInfo.InvariantCulture,
                          $"{container.Key.Value}@{scope.canvas.Resolution.Width}x{scope.canvas.Resolution.Height}@{contentArea.X:0.###},{contentArea.Y:0.###},{contentArea.Width:0.###},{contentArea.Height:0.###}");

        /// <summary>
        /// Adds a full-canvas still for the range, faded with the container's opacity over that
        /// same range.
        /// </summary>
        internal void AddStill(TimeRange stillRange, string segmentStill) =>
            scope.visuals.Add(new VisualElement
            {
                Source = new MediaSource.ImageFile(segmentStill),
                Lifetime = stillRange,
                Bounds = FullCanvas(scope.canvas),
                Opacity = GetOpacityProperty(scope.composition, container, scope.clipBegin, scope.outputDuration, stillRange),
                Layout = LayoutMode.Stretch
            });
    }

    private sealed class SegmentScope
    {
        public List<(TimeRange Range, Extent Area)> pieces;
        public List<(TimeSpan Begin, TimeSpan Length)> animations;
        public List<Visual> clips;
        public PlaylistScheduler.ContainerScope owner;

        /// <summary>
        /// For each piece, rasterizes a still of the container content, then walks the animations
        /// with a cursor. Gaps are filled with the still and animated spans with snippet sequences,
        /// so the piece range is covered once without overlap. For example, with range [0s,10s) and
        /// animations (2s,3s) and (4s,2s), the output is still [0,2), snippet [2,5), snippet [5,6)
        /// and still [6,10).
        /// </summary>
        internal async Task LowerPieces(Func<Graphics.Composition.Composition, Graphics.Composition.Composition>? layerOf,
                                        string layerKey)
        {
            var scope = owner.scope;

            foreach (var (range, area) in pieces)
            {
                var contentArea = LinkedContentArea(owner.container, area, scope.canvasAspect);
                var content = CreateContentComposition(owner.container, contentArea);
                // With a layer function, only that slice of the content (such as the part beneath
                // or above a clip) is rasterized.
                var layer = layerOf == null ? content : layerOf(content);

                // A layer with nothing that paints gives no elements at all for this piece, not
                // even a still.
                if (layerOf != null && !layer.Root.FindVisuals(v => v.Paints()).Any())
                    continue;

                // The layer key keeps full-content and layered stills of the same area apart in
                // the cache.
                string contentKey = owner.ContentKey(contentArea) + layerKey;

                if (!scope.stillCache.TryGetValue(contentKey, out var segmentStill))
                {
                    segmentStill = await scope.rasterizer.RasterizeStill(layer, scope.canvas.Resolution, scope.workingFolder, scope.status);
                    scope.stillCache.Add(contentKey, segmentStill);
                }

                var cursor = range.Begin;

                foreach (var (start, length) in animations)
                {
                    // The clamped begin is compared with the piece range; animations starting
                    // outside the piece are left to other pieces.
                    var begin = ClampToOutput(start, scope.clipBegin, scope.outputDuration);

                    if (begin < range.Begin || begin >= range.End)
                        continue;

                    // Cuts the animation at the piece end.
                    var end = begin + length < range.End ? begin + length : range.End;

                    // Skips an animation already wholly covered by earlier ones.
                    if (end <= cursor)
                        continue;

                    if (begin > cursor)
                        owner.AddStill(new TimeRange(cursor, begin), segmentStill);

                    // Snippets are keyed by the unclamped start ticks, so equal content and start
                    // reuse one sequence across pieces.
                    string snippetKey = $"{contentKey}@snippet{start.Ticks}";

                    if (!scope.stillCache.TryGetValue(snippetKey, out var snippet))
                    {
                        var animation = CreateAnimationComposition(scope.composition, owner.container, start, contentArea);

                        // The sequence is rendered over the animation's own time span [start,
                        // start+length), not over the clamped lifetime.
                        snippet = await scope.rasterizer.RasterizeSequence(layerOf == null ? animation : layerOf(animation),
                                                                          scope.canvas.Resolution,
                                                                          new TimeRange(start, start + length),
                                                                          scope.canvas.FrameRate, scope.workingFolder,
                                                                          scope.status);
                        scope.stillCache.Add(snippetKey, snippet);
                    }

                    // Starts at the cursor when this animation overlaps the previous one, so spans
                    // never overlap.
                    var lifetime = new TimeRange(begin > cursor ? begin : cursor, end);

                    scope.visuals.Add(new VisualElement
                    {
                        Source = new MediaSource.ImageSequence(snippet),
                        Lifetime = lifetime,
                        Bounds = FullCanvas(scope.canvas),
                        Opacity = GetOpacityProperty(scope.composition, owner.container, scope.clipBegin, scope.outputDuration, lifetime),
                        Layout = LayoutMode.Stretch
                    });

                    cursor = end;
                }

                // Fills whatever follows the last animation up to the piece end with the still.
                if (cursor < range.End)
                    owner.AddStill(new TimeRange(cursor, range.End), segmentStill);
            }
        }

        /// <summary>
        /// Takes the layer plan from the first clip, so an empty clips list throws here; AboveLayer
        /// does the same for the part above.
        /// </summary>
        internal Graphics.Composition.Composition BeneathLayer(Graphics.Composition.Composition content)
        {
            var layerPlan = LinkedLayerPlan(content, clips[0]);
            return layerPlan.BuildLayer(layerPlan.Beneath, false, null);
        }

        internal Graphics.Composition.Composition AboveLayer(Graphics.Composition.Composition content)
        {
            var layerPlan = LinkedLayerPlan(content, clips[0]);
            return layerPlan.BuildLayer(layerPlan.Above, false, null);
        }
    }

    /// <summary>
    /// PopupScope and PopupRegionScope have the same test: whether an extent intersects the popup's
    /// surface bounds.
    /// </summary>
    private sealed class PopupScope
    {
        public LayoutMeasure popup;

        internal bool Overlaps(Extent r) => Intersects(r, popup.SurfaceBounds);
    }

    private sealed class PopupRegionScope
    {
        public LayoutMeasure popup;

        internal bool Overlaps(Extent r) => Intersects(r, popup.SurfaceBounds);
    }

    private sealed class EffectScope
    {
        public Visual effectVisual;
        public PlaylistScheduler.LoweringScope scope;

        /// <summary>
        /// Inclusive, so the effect visual itself counts as painting up to itself.
        /// </summary>
        internal bool PaintsUpToEffect(Id<Visual> id) => scope.plan.PaintIndex(id) <= scope.plan.PaintIndex(effectVisual.Id);
    }

    private sealed class PlayableScope
    {
        public Visual container;

        internal bool IsOtherPlayable(Visual v) => v.Id != container.Id && IsPlayable(v);
    }

    /// <summary>
    /// Matches carried media by the owning visual's id only.
    /// </summary>
    private sealed class ClipScope
    {
        public Visual clip;

        internal bool IsCarriedByClip(SceneCarriedMedia c) => c.VisualId == clip.Id;
    }

    /// <summary>
    /// Lowers a callout to a cropped, masked slice of the source video for each visibility
    /// interval. If the content has painting children, it then adds a stepped layer of the
    /// callout's interior.
    /// </summary>
    private static async Task LowerPortal(Visual portalVisual, CompositionLayerPlan plan, float videoRotation,
                                          Graphics.Composition.Composition composition, LayoutMeasure contentMeasure,
                                          TimeSpan clipBegin, TimeSpan duration, RenderCanvas canvas,
                                          ISceneRasterizer rasterizer, string workingFolder,
                                          Dictionary<string, string> stillCache, IExecutionStatus status,
                                          MediaSource.VideoFile source, ImmutableArray<VisualElement>.Builder visuals,
                                          LayoutMeasure portalMeasure)
    {
        // The cast throws if the visual's fill is not a Portal.
        var portal = (Portal)portalVisual.Style.Fill;
        var contentVisual = plan.Visual(portal.ContentId);

        // Any non-zero rotation is refused, because the crop viewport below is computed in
        // unrotated content space.
        if (videoRotation != 0)
            throw new NotSupportedException(
                $"A callout on a rotated video is not lowered to export — the callout's region lives in the tipped frame.");

        if (contentVisual.Children.Any(c => c.Style.Fill is Backdrop && !c.IsAnnotationPart()))
            throw new NotSupportedException(
                $"A callout on a video with an Obscure/Focus is not lowered to export — the popup would show the effect, which its crop cannot.");

        // The region is searched in the whole composition, not only under the content visual.
        var region = composition.Root.FindVisuals(v => v.Id == portal.RegionId).FirstOrDefault();
        if (region is null)
            throw new NotSupportedException($"The callout '{portalVisual.Key.Value}' has no source region to crop to.");

        var content = contentMeasure.LocalBounds;
        var area = region.Geometry.Bounds;
        // The zero checks also keep the divisions below from producing infinities or NaN.
        if (content.Width <= 0 || content.Height <= 0 || area.Width <= 0 || area.Height <= 0)
            throw new NotSupportedException(
                $"The callout '{portalVisual.Key.Value}' has no measurable region on the video.");

        // Each coordinate is normalized to the content size and clamped on its own to [0,1]. For
        // example, content 1920x1080 with area (480,270,960,540) gives viewport
        // (0.25,0.25,0.5,0.5).
        var viewport = new Extent(Math.Clamp(area.X / content.Width, 0, 1), Math.Clamp(area.Y / content.Height, 0, 1),
                                  Math.Clamp(area.Width / content.Width, 0, 1), Math.Clamp(area.Height / content.Height, 0, 1));

        var intervals = GetVisibilityIntervals(composition, portalVisual, clipBegin, duration);
        if (intervals.Count == 0)
            return;

        // One mask is rendered at the first interval's begin and shared by all intervals.
        var maskPath = await RasterizeMask(plan, portalVisual.Id, clipBegin + intervals[0].Begin, canvas, rasterizer,
                                           workingFolder, stillCache, status);

        var rate = source.Rate;
        var sourceBegin = source.SourceRange.Begin;
        foreach (var interval in intervals)
        {
            // Maps output time to source time by scaling with the rate and rounding ticks. For
            // example, with rate 2, source begin 10s and interval [1s,3s), the span is [12s,16s).
            var t0 = sourceBegin + new TimeSpan((long)Math.Round(interval.Begin.Ticks * (double)rate));
            var t1 = sourceBegin + new TimeSpan((long)Math.Round(interval.End.Ticks * (double)rate));
            // Caps the end at the source end, so with a source end of 14s that span becomes
            // [12s,14s); a span starting at or past the end throws.
            var span = new TimeRange(t0, Earlier(t1, source.SourceRange.End));
            if (span.Begin >= span.End)
                throw new NotSupportedException(
                    $"The callout '{portalVisual.Key.Value}' appears after its video has finished playing, which is not yet lowered to export (the popup would show the clip's last frame).");

            visuals.Add(new VisualElement
            {
                Source = new MediaSource.VideoFile(source.Path, span, rate),
                Lifetime = interval,
                Bounds = portalMeasure.SurfaceBounds,
                Layout = LayoutMode.ManualCrop,
                SourceViewport = viewport,
                MaskPath = maskPath,
                Opacity = GetOpacityProperty(composition, portalVisual, clipBegin, duration, interval)
            });
        }

        // Only annotation parts or non-painting children means the cropped video alone is enough.
        if (!contentVisual.Children.Any(c => c.Paints() && !c.IsAnnotationPart()))
            return;

        // The children and the portal are passed on as consumed, along with whatever the plan
        // considers relevant to them.
        var consumed = plan.Relevant([.. contentVisual.Children.Select(c => c.Id), portalVisual.Id]);

        await LowerSteppedLayer(plan.BuildPortalInterior(portalVisual.Id, contentVisual.Id), consumed, clipBegin,
                                duration, canvas, rasterizer, workingFolder, status, visuals);
    }

    /// <summary>
    /// Adds one full-length image for each visible non-solid presentation background, and returns
    /// the folded solid colour packed as R&lt;&lt;16 | G&lt;&lt;8 | B.
    /// </summary>
    private static async Task<uint> LowerPresentationBackgrounds(Graphics.Composition.Composition composition,
                                                                 HashSet<Id<Visual>>? consumed, RenderCanvas canvas,
                                                                 Dictionary<string, string> stillCache,
                                                                 ISceneRasterizer rasterizer, string workingFolder,
                                                                 IExecutionStatus status,
                                                                 ImmutableArray<VisualElement>.Builder visuals,
                                                                 TimeSpan duration)
    {
        // Remains 0 when no visible solid background exists; with several, the last one wins.
        uint backgroundColor = 0;

        foreach (var background in composition.Root.Children.Where(c => c.IsPresentationBackground() && c.IsVisible))
        {
            // Consumed ids are recorded only when a set is passed in.
            consumed?.Add(background.Id);

            if (background.Style.Fill is Brush.SolidColor color)
            {
                var scope = new ColorScope { color = color.Color };
                uint ToChannel(byte channel) => Folded(channel, ref scope);
                // Alpha is not packed; only the three folded channels are combined.
                backgroundColor = ToChannel(color.Color.R) << 16 | ToChannel(color.Color.G) << 8 | ToChannel(color.Color.B);
                continue;
            }

            // Backgrounds without a Fit layout are rasterized with ScaleMode.Fill.
            var scale = background.Layout is Fit fit ? fit.ScaleMode : ScaleMode.Fill;

            // Cached per background key, scale mode and resolution, so repeated exports at the
            // same size rasterize it once.
            var key = string.Create(CultureInfo.InvariantCulture,
                                    $"background/{background.Key.Value}@{scale}@{canvas.Resolution.Width}x{canvas.Resolution.Height}");

            if (!stillCache.TryGetValue(key, out var still))
            {
                still = await rasterizer.RasterizeStill(CreateBackgroundComposition(background), canvas.Resolution,
                                                        workingFolder, status);
                stillCache.Add(key, still);
            }

            // Backgrounds are not faded; they cover the full canvas from zero to the given
            // duration.
            visuals.Add(new VisualElement
            {
                Source = new MediaSource.ImageFile(still),
                Lifetime = new TimeRange(TimeSpan.Zero, duration),
                Bounds = FullCanvas(canvas),
                Layout = LayoutMode.Stretch
            });
        }

        return backgroundColor;
    }
}
