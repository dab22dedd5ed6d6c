using System.Collections.Immutable;
using System.Runtime.InteropServices;
using OblaRo.IO.Export;
using OblaRo.Media.Timelines;
using OblaRo.Spatial;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Threading;
using Composition = OblaRo.Graphics.Composition;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Builds a project's export timeline and triggers renders.
    /// </summary>
    public partial class PlaylistScheduler : IPlaylistScheduler
    {
        /// <summary>
        /// Lowers a still layer: one PNG per span between consecutive boundaries (cue
        /// start and end, each relevant event, each transition end), and one image
        /// sequence per merged transition window. Every visual is full-canvas with
        /// `legacy` layout, in output time.
        /// </summary>
        private static async Task LowerSteppedLayer(
            Composition.Composition layer, HashSet<Id<Visual>> relevant, TimeSpan clipBegin,
            TimeSpan duration, RenderCanvas canvas, ISceneRasterizer rasterizer,
            string workingFolder, IExecutionStatus status, ImmutableArray<VisualElement>.Builder visuals,
            TimelineBlendMode blendMode = TimelineBlendMode.Alpha)
        {
            // Only a layer that paints anything earns output: a vacant layer must not
            // cover the media beneath it.
            bool paints = layer.Root.FindVisuals(v => v.Paints()).Any();
            if (!paints)
                return;

            // Every position where the picture may change: the output's ends, each
            // relevant cue-clock event and each transition end.
            SortedSet<TimeSpan> boundaries = [TimeSpan.Zero, duration];
            // The relevant visuals' cue-clock transition windows.
            List<TimeRange> animationWindows = [];

            foreach (Track track in layer.Tracks)
            {
                if (track.Clock != ClockKeys.Cue)
                    continue;

                foreach (var trackEvent in track.Events)
                {
                    if (!relevant.Contains(trackEvent.Patch.VisualId))
                        continue;

                    TimeSpan clamped = ClampToOutput(trackEvent.Position, clipBegin, duration);
                    boundaries.Add(clamped);
                    // A transition with a duration animates change from this event to its end.
                    if (trackEvent.Transition is { } transition)
                    {
                        // A zero-length transition is an instant change and only needs the event's
                        // own boundary.
                        if (transition.Duration.Ticks > 0)
                        {
                            TimeSpan transitionEnd = ClampToOutput(trackEvent.Position + transition.Duration, clipBegin, duration);
                            boundaries.Add(transitionEnd);
                            // A transition that clamps to zero width emits no window, for example
                            // one lying wholly past the output end. It still adds its boundaries.
                            if (transitionEnd > clamped)
                                animationWindows.Add(new TimeRange(clamped, transitionEnd));
                        }
                    }
                }
            }
            // Sort animation windows and merge overlapping ones.
            animationWindows.Sort((a, b) => a.Begin.CompareTo(b.Begin));
            List<TimeRange> merged = [];
            foreach (var w in animationWindows)
            {
                // Windows arrive sorted by begin, so one pass merges them, and touching windows
                // merge too. For example, [1s,3s] and [2s,5s] become [1s,5s], and [1s,3s] and
                // [3s,4s] become [1s,4s].
                if (merged.Count > 0 && w.Begin <= merged[^1].End)
                    merged[^1] = new TimeRange(merged[^1].Begin, w.End > merged[^1].End ? w.End : merged[^1].End);
                else
                    merged.Add(w);
            }

            // A SortedSet enumerates in ascending order without duplicates, so consecutive points
            // bound the spans.
            var points = boundaries.ToList();
            // Each merged window is rendered once, as one image sequence.
            HashSet<int> emittedWindows = [];
            for (int i = 0; i + 1 < points.Count; i++)
            {
                var segment = new TimeRange(points[i], points[i + 1]);
                if (segment.Duration <= TimeSpan.Zero)
                    continue;

                // The merged window holding this span, if any.
                int windowIndex = merged.FindIndex(w => segment.Begin >= w.Begin && segment.End <= w.End);
                if (windowIndex >= 0)
                {
                    // Only alpha blending is lowered for a window. Any other blend mode throws
                    // instead of emitting a sequence.
                    if (blendMode != TimelineBlendMode.Alpha)
                        throw new NotSupportedException(
                            "A blended annotation over the playing video with a transition "
                            + "(a fade, an entrance) is not lowered to export — the certified "
                            + "blend chain takes a still.");
                    // A merged window can cover several spans when other boundaries fall inside
                    // it. Only its first span renders the sequence, and the later spans add
                    // nothing.
                    if (emittedWindows.Add(windowIndex))
                    {
                        TimeRange window = merged[windowIndex];
                        // Boundaries are in output time, so adding clipBegin turns them back into
                        // cue time for the rasterizer.
                        string framesDir = await rasterizer.RasterizeSequence(
                            layer, canvas.Resolution,
                            new TimeRange(clipBegin + window.Begin, clipBegin + window.End),
                            canvas.FrameRate, workingFolder, status);
                        visuals.Add(new VisualElement
                        {
                            Source = new MediaSource.ImageSequence(framesDir),
                            Lifetime = window,
                            Bounds = FullCanvas(canvas),
                            Layout = LayoutMode.Legacy
                        });
                    }
                    // Spans inside a window get no still, so the sequence is the only visual over
                    // that time.
                    continue;
                }

                // The still is taken at the span's start, which assumes the picture holds until
                // the next boundary.
                string png = await rasterizer.RasterizeStill(
                    layer, canvas.Resolution, workingFolder, status,
                    clockPosition: clipBegin + segment.Begin);
                visuals.Add(new VisualElement
                {
                    Source = new MediaSource.ImageFile(png),
                    Lifetime = segment,
                    Bounds = FullCanvas(canvas),
                    Layout = LayoutMode.Legacy,
                    BlendMode = blendMode
                });
            }
        }

        /// <summary>
        /// Splits each shown interval at every `doca` change, paired with the
        /// anchored area in effect over it.
        /// </summary>
        private static List<(TimeRange range, Extent area)> SplitByDocArea(
            List<TimeRange> shown, List<(TimeSpan start, Extent area)> docAreas)
        {
            var result = new List<(TimeRange range, Extent area)>();
            foreach (var range in shown)
            {
                TimeSpan begin = range.Begin;
                // The first entry is the area in effect from the start, so only later entries
                // split. For example, range [0s,10s] with changes at 4s and 7s yields [0s,4s],
                // [4s,7s] and [7s,10s].
                foreach (var (start, _) in docAreas.Skip(1).OrderBy(a => a.start))
                {
                    // Changes at or before the current piece's start, or at or after the range's
                    // end, cannot split it. This also drops duplicate change times.
                    if (start <= begin || start >= range.End)
                        continue;
                    result.Add((new TimeRange(begin, start), AreaAt(docAreas, begin)));
                    begin = start;
                }
                result.Add((new TimeRange(begin, range.End), AreaAt(docAreas, begin)));
            }
            return result;
        }

        /// <summary>
        /// A composition whose root carries the container, visible and opaque,
        /// anchored to the content area.
        /// </summary>
        private static Composition.Composition CreateContentComposition(Visual container, Extent contentArea)
        {
            VisualBuilder builder = new(SemanticKeys.Root()) { Layout = Layout.Root.Instance };
            VisualBuilder child = VisualBuilder.FromVisual(container);
            child.IsVisible = true;
            child.Opacity = 1f;
            child.Layout = new Layout.Anchored(contentArea);
            builder.AddChild(child);
            return new Composition.Composition { Root = builder.Build() };
        }

        /// <summary>
        /// The container's own anchored band for <b>linked content</b> placement:
        /// a <c>doc</c>-space band not relative to
        /// another visual refines within the cue area; any other layout uses the
        /// cue area as-is.
        /// </summary>
        private static Extent LinkedContentArea(Visual container, Extent docArea, float canvasAspect) =>
            container.Layout is Layout.Anchored { Space: Layout.AnchorSpace.Document, RelativeTo: null } anchored
                ? ComposeAnchored(docArea, anchored, canvasAspect)
                : docArea;

        /// <summary>
        /// Composes an anchored band within its parent's area: the normalized bounds
        /// scale by the parent, the root-height offsets add on top.
        /// </summary>
        private static Extent ComposeAnchored(Extent parent, Layout.Anchored anchored, float canvasAspect)
        {
            Extent normalized = anchored.NormalizedBounds;
            RootHeightTerms height = anchored.RootHeightOffsets;
            // Horizontal terms are in height units; dividing by the aspect makes
            // them widths.
            float widthRatio = height.X / canvasAspect;
            return new Extent(
                parent.X + normalized.X * parent.Width + widthRatio,
                parent.Y + normalized.Y * parent.Height + height.Y,
                (normalized.Width * parent.Width) + height.Width / canvasAspect,
                (normalized.Height * parent.Height) + height.Height);
        }

        /// <summary>
        /// The target's parent's composed content area, doc-space <c>0…1</c>-normalized:
        /// each pane's frame refined by its layout, less the pane's content inset
        /// toward a non-chrome child.
        /// </summary>
        private static Extent ParentContentArea(Visual root, Visual target, float canvasAspect)
        {
            List<Visual> path = [];
            // A target not found under the root is placed against the whole canvas.
            if (!TryFindPath(root, target.Id, path))
                return new Extent(0f, 0f, 1f, 1f);

            Extent current = new(0f, 0f, 1f, 1f);
            // The path ends with the target itself, so only its ancestors refine the area. Each
            // ancestor's inset applies toward the next visual on the path.
            for (int i = 0; i < path.Count - 1; i++)
            {
                Visual visual = path[i];
                // The root's own layout is skipped because the area starts as the whole canvas.
                if (i > 0)
                {
                    Layout next = visual.Layout;
                    // Inherited, root and single-slot split layouts leave the area unchanged. Only
                    // an unrelated doc-space anchored band refines it, and any other layout
                    // throws.
                    if (next is Layout.Inherited or Layout.Root)
                    { }
                    else if (next is Layout.UniformSplit { Count: <= 1 })
                    { }
                    else if (next is Layout.Anchored { Space: Layout.AnchorSpace.Document,
                        RelativeTo: null } nestedBand)
                        current = ComposeAnchored(current, nestedBand, canvasAspect);
                    else
                        throw new NotSupportedException(
                            $"'{target.Key.Value}' lays out inside '{visual.Key.Value}', whose "
                            + $"{next.GetType().Name} layout the export cannot place it "
                            + $"against yet (OPAL.md §Pane border inset).");
                }
                // Chrome children sit inside the pane's border, so the inset is not applied toward
                // them.
                if (visual.ContentInset > 0f && !path[i + 1].IsChrome)
                {
                    // The inset is measured against ModelHeight, and widths are also divided by
                    // the aspect. An inset of a tenth of ModelHeight at aspect 2 trims 0.1 top and
                    // bottom and 0.05 left and right.
                    float widthInset = visual.ContentInset / (ModelHeight * canvasAspect);
                    float heightInset = visual.ContentInset / ModelHeight;
                    // Sizes floor at zero when the insets exceed the area.
                    current = new Extent(
                        current.X + widthInset,
                        current.Y + heightInset,
                        MathF.Max(0f, current.Width - 2f * widthInset),
                        MathF.Max(0f, current.Height - 2f * heightInset));
                }
            }
            return current;
        }

        /// <summary>
        /// Root-first <c>Visual.Id</c> path from <paramref name="current"/> to
        /// <paramref name="target"/>.
        /// </summary>
        private static bool TryFindPath(Visual current, Id<Visual> target, List<Visual> path)
        {
            // The search is depth-first, and the first match wins.
            path.Add(current);
            if (current.Id == target)
                return true;
            foreach (Visual child in current.Children)
            {
                if (TryFindPath(child, target, path))
                    return true;
            }
            // Backtracking removes the visual again, so on success the path holds exactly
            // root…target. On failure the path is left as it was on entry.
            path.RemoveAt(path.Count - 1);
            return false;
        }

        // Shrinks a rect by an inset on every side.
        private static Extent Deflate(Extent rect, float inset)
        {
            // A zero or negative inset leaves the rect unchanged.
            if (inset <= 0f)
                return rect;
            return new Extent(
                rect.X + inset,
                rect.Y + inset,
                MathF.Max(0f, rect.Width - 2f * inset),
                MathF.Max(0f, rect.Height - 2f * inset));
        }

        /// <summary>Returns <c>true</c> when the timeline event should be treated as an animation boundary.</summary>
        private static bool IsAnimationEvent(TrackEvent trackEvent) =>
            trackEvent.Transition is { } transition &&
            (transition.Kind == TransitionKind.ToPatch || trackEvent.Patch.Reveal != null);

        // A composition holding the container over `docArea`, with only the cue-clock
        // animation events at `cuePosition` that target the container or its
        // descendants.
        private static Composition.Composition CreateAnimationComposition(
            Composition.Composition composition,
            Visual container, TimeSpan cuePosition, Extent docArea)
        {
            var allIds = new HashSet<Id<Visual>>();
            foreach (var v in container.FindVisuals(_ => true))
                allIds.Add(v.Id);

            var events = composition.Tracks
                .Where(t => t.Clock == ClockKeys.Cue)
                .SelectMany(t => t.Events)
                .Where(e => e.Position == cuePosition && IsAnimationEvent(e) && allIds.Contains(e.Patch.VisualId))
                .ToArray();

            return CreateContentComposition(container, docArea) with
            {
                Tracks = ImmutableCollectionsMarshal.AsImmutableArray([
                    new Track { Clock = ClockKeys.Cue, Events = ImmutableCollectionsMarshal.AsImmutableArray(events) }
                ])
            };
        }

        // Each cue position holding an animation event for the container or its
        // descendants, with the longest transition duration there, in cue order.
        private static List<(TimeSpan start, TimeSpan duration)> GetAnimationWindows(
            Composition.Composition composition, Visual container)
        {
            var allIds = new HashSet<Id<Visual>>();
            foreach (var v in container.FindVisuals(_ => true))
                allIds.Add(v.Id);

            var longest = new Dictionary<TimeSpan, TimeSpan>();
            foreach (Track track in composition.Tracks)
            {
                if (track.Clock != ClockKeys.Cue)
                    continue;
                foreach (TrackEvent trackEvent in track.Events)
                {
                    if (!IsAnimationEvent(trackEvent) || !allIds.Contains(trackEvent.Patch.VisualId))
                        continue;
                    // IsAnimationEvent requires a transition, so the null-forgiving access cannot
                    // meet null here.
                    TimeSpan transitionDuration = trackEvent.Transition!.Duration;
                    // Only the longest transition per position is kept. Events at 2s lasting 0.5s
                    // and 1.2s yield (2s, 1.2s).
                    if (!longest.TryGetValue(trackEvent.Position, out TimeSpan current) || transitionDuration > current)
                        longest[trackEvent.Position] = transitionDuration;
                }
            }
            return longest.OrderBy(w => w.Key).Select(w => (w.Key, w.Value)).ToList();
        }

        // The events of every track that target the visual, in position order.
        private static IEnumerable<TrackEvent> GetEventsFor(Composition.Composition composition, Id<Visual> visualId) =>
            composition.Tracks
                .SelectMany(t => t.Events)
                .Where(e => e.Patch.VisualId == visualId)
                .OrderBy(e => e.Position);

        // Visibility intervals across the output, in output time.
        private static List<TimeRange> GetVisibilityIntervals(
            Composition.Composition composition,
            Visual visual, TimeSpan clipBegin, TimeSpan duration)
        {
            List<TimeRange> intervals = [];
            bool isVisibleInOutput = visual.IsVisible;
            TimeSpan? visibleBegin = isVisibleInOutput ? TimeSpan.Zero : null;

            foreach (var trackEvent in GetEventsFor(composition, visual.Id))
            {
                // Patches that don't change the visibility state are skipped, so a repeated show
                // does not restart an interval.
                if (trackEvent.Patch.IsVisible is not bool isVisible || isVisible == isVisibleInOutput)
                    continue;

                TimeSpan position = ClampToOutput(trackEvent.Position, clipBegin, duration);
                isVisibleInOutput = isVisible;
                if (isVisible)
                    visibleBegin ??= position;
                else if (visibleBegin is TimeSpan begin)
                {
                    // Intervals that clamp to zero width are dropped. For example, a show and a
                    // hide both before clipBegin both clamp to zero.
                    if (position > begin)
                        intervals.Add(new TimeRange(begin, position));
                    visibleBegin = null;
                }
            }
            // A visual still shown at the last event stays shown to the output's end. For example,
            // visible from the start, hidden at cue 5s and shown at cue 8s, with clipBegin 2s and
            // duration 10s, gives [0s,3s] and [6s,10s].
            if (visibleBegin is TimeSpan visibleEnd && duration > visibleEnd)
                intervals.Add(new TimeRange(visibleEnd, duration));
            return intervals;
        }

        // The visual's layout over the output as a pixel-space Property<Extent>,
        // one keyframe per layout change.
        private static Property<Extent> GetBoundsProperty(Composition.Composition composition,
            Visual descendant, RenderCanvas canvas, TimeSpan clipBegin, TimeSpan duration)
        {
            // The cast avoids integer division, so 1920×1080 gives 1.777… rather than 1.
            var canvasAspect = (float)canvas.Resolution.Width / canvas.Resolution.Height;
            // The parent area is computed once from the stored tree, so only the descendant's own
            // layout patches become keyframes.
            var parent = ParentContentArea(composition.Root, descendant, canvasAspect);
            Extent ToPixels(Layout layout)
            {
                // Non-anchored layouts fill the parent's content area.
                Extent content = layout is Layout.Anchored anchored
                    ? ComposeAnchored(parent, anchored, canvasAspect)
                    : parent;
                return new Extent(content.X * canvas.Resolution.Width, content.Y * canvas.Resolution.Height,
                    content.Width * canvas.Resolution.Width, content.Height * canvas.Resolution.Height);
            }

            List<Keyframe<Extent>> keyframes = [new(TimeSpan.Zero, ToPixels(descendant.Layout), null)];
            foreach (TrackEvent trackEvent in GetEventsFor(composition, descendant.Id))
            {
                Layout? layout = trackEvent.Patch.Layout;
                if (layout is null)
                    continue;
                TimeSpan at = ClampToOutput(trackEvent.Position, clipBegin, duration);
                AppendKeyframe(keyframes, new Keyframe<Extent>(at, ToPixels(layout),
                    MapRamp(trackEvent.Transition, at, duration)));
            }
            return new Property<Extent>(ImmutableCollectionsMarshal.AsImmutableArray(keyframes.ToArray()));
        }

        // The committed opacity as the visual's own Property<float> over its
        // visibility interval.
        private static Property<float> GetOpacityProperty(Composition.Composition composition,
            Visual descendant, TimeSpan clipBegin, TimeSpan duration, TimeRange interval)
        {
            float initial = descendant.Opacity;
            List<Keyframe<float>>? keyframes = null;
            foreach (TrackEvent trackEvent in GetEventsFor(composition, descendant.Id))
            {
                if (trackEvent.Patch.Opacity is not { } opacity)
                    continue;
                TimeSpan at = ClampToOutput(trackEvent.Position, clipBegin, duration);
                KeyframeRamp? ramp = MapRamp(trackEvent.Transition, at, duration);
                // Events before the interval, and instant events at its first instant, fold into
                // the starting value instead of becoming keyframes.
                if (at < interval.Begin || (at == interval.Begin && ramp is null))
                {
                    initial = opacity;
                    continue;
                }
                // Events are in position order, so nothing later can fall inside the interval.
                if (at >= interval.End)
                    break;
                // The list is created only once a keyframe is needed. With none, the plain
                // starting value is returned.
                keyframes ??= [new Keyframe<float>(interval.Begin, initial, null)];
                // A ramp starting exactly at the interval's first instant is keyed
                // one tick later, after the initial keyframe.
                TimeSpan keyframeTime = at > interval.Begin
                    ? at : at + TimeSpan.FromTicks(1);
                AppendKeyframe(keyframes, new Keyframe<float>(keyframeTime, opacity, ramp));
            }
            return keyframes is null
                ? initial
                : new Property<float>(ImmutableCollectionsMarshal.AsImmutableArray(keyframes.ToArray()));
        }

        // A transition with a duration ramps into its value with the mapped easing;
        // nothing ramps from the output's end on.
        private static KeyframeRamp? MapRamp(Transition? transition, TimeSpan at, TimeSpan duration)
        {
            // A transition with no duration, or one starting at or past the output's end, gets no
            // ramp.
            if (transition is not { Duration.Ticks: > 0 } || at >= duration)
                return null;
            return new KeyframeRamp(transition.Duration, MapEasing(transition.Easing));
        }

        private static KeyframeEasing MapEasing(Easing easing) => easing switch
        {
            Easing.EaseIn => KeyframeEasing.EaseIn,
            Easing.EaseOut => KeyframeEasing.EaseOut,
            Easing.EaseInOut => KeyframeEasing.EaseInOut,
            _ => KeyframeEasing.Linear
        };

        private static void AppendKeyframe<T>(List<Keyframe<T>> keyframes, Keyframe<T> keyframe)
        {
            var last = keyframes[^1];
            // A keyframe at or before the last time replaces it, so the later event wins.
            // Replacing the only keyframe drops its ramp, so the first keyframe never ramps.
            if (keyframe.Time <= last.Time)
                keyframes[^1] = keyframes.Count == 1 ? keyframe with { Ramp = null } : keyframe;
            else
                keyframes.Add(keyframe);
        }

        private static TimeSpan ClampToOutput(
            TimeSpan cuePosition, TimeSpan clipBegin, TimeSpan duration)
        {
            // Cue times map to output time and clamp to [0, duration]. With clipBegin 2s and
            // duration 10s, cue 1s gives 0s and cue 15s gives 10s.
            TimeSpan position = cuePosition - clipBegin;
            return position < TimeSpan.Zero ? TimeSpan.Zero :
                   position > duration ? duration : position;
        }

        // The driver's fitted viewport, clamped to 0…1. Null when the driver has no
        // Fit layout, its viewport is full-bounds or empty, or it covers the whole
        // source.
        private static Extent? GetSourceViewport(Composition.Composition composition,
            SemanticKey driverKey)
        {
            var driver = composition.Root.FindVisuals(v => v.Key == driverKey).FirstOrDefault();
            if (driver?.Layout is Layout.Fit { FitRange: { } viewport } && viewport != Viewport.Full)
            {
                Extent source = viewport.NormalizedViewBounds;
                // Parts of the viewport outside the source are cut off. If nothing remains, the
                // method returns null.
                float left = Math.Clamp(source.Left, 0f, 1f);
                float top = Math.Clamp(source.Top, 0f, 1f);
                float right = Math.Clamp(source.Right, 0f, 1f);
                float bottom = Math.Clamp(source.Bottom, 0f, 1f);
                if (right - left > 0f && bottom - top > 0f)
                {
                    source = new Extent(left, top, right - left, bottom - top);
                    // A viewport within 0.0001 of full size on both axes counts as the whole
                    // source.
                    if (source.Width < 0.9999f || source.Height < 0.9999f)
                        return source;
                }
            }
            return null;
        }
    }
}
