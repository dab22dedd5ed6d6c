/*
 * Builds the export timeline for a scene driven by a playing media clip. It resolves the driving
 * clip and its companions, fixes the output length, and then appends visual elements in paint
 * order into one shared list. The order is the background, the linked documents, the layer beneath
 * the video, partners and the video itself, effects with the layers above them, the transcript
 * band and snapshots. Each pass records the visuals it lowered in a shared set, which a final
 * check compares against the scene's shown visuals. A `LoweringScope` carries shared state, and
 * its plan, measurements and companion map are filled in only after the layer plan is built. Audio
 * from the clip, companions and linked runs is collected last.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Graphics.Media;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using MediaDescriptor = OblaRo.Graphics.Media.MediaDescriptor;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Layout = OblaRo.Graphics.Layout;
using Timeline = OblaRo.Media.Timelines.Timeline;
using Transcript = OblaRo.Graphics.Brush.Transcript;

namespace OblaRo.IO.Export;

public partial class PlaylistScheduler : IPlaylistScheduler
{
    /// <summary>
    /// `stillCache` and `pipeSources` are shared with the caller and written to here. The
    /// transcript band registers a new pipe source in `pipeSources`, so that entry outlives this
    /// call.
    /// </summary>
    private async Task<Timeline> ScheduleMediaScene(PlaylistScene scene, SceneClock.Media clock, RenderCanvas canvas, ISceneRasterizer rasterizer, string workingFolder, Dictionary<string, string> stillCache, Dictionary<string, ExportPipeSource> pipeSources, IExecutionStatus status)
    {
        ValidateNoRevealEvents(scene.Composition);

        // Besides the clip and its duration, this yields the driver's key and descriptor. The key
        // locates the driver visual and its source viewport, and is passed to the final lowering
        // check. The descriptor supplies the rotation.
        var (driverClip, clipDuration) = ResolveClockDriver(scene, clock, out var driverKey, out var driverDescriptor);

        var companions = ResolveCompanions(scene);

        // The output spans the longest played driver or companion occurrence,
        // held past it by any trailing freeze.
        var playedDuration = LongestPlayedDuration(clipDuration, scene, companions);
        // The hold is added after the played part, so frozen time extends the output. For example,
        // 10 s played plus a 2 s hold gives 12 s.
        var holdDuration = HoldDuration(scene);
        var duration = playedDuration + holdDuration;

        // The driver visual: the visual carrying the driver's key, or nothing
        // when the scene has no video at all.
        var driverVisual = scene.Composition.Root.FindVisuals(v => v.Key == driverKey)
            .FirstOrDefault();

        // The video-host layer: the visual carrying the video designation.
        var videoHost = scene.Composition.Root.FindVisuals(v => v.Key == SemanticKeys.DesignationVideo())
            .FirstOrDefault();

        // Collects the id of every visual some pass has turned into output. It is checked at the
        // end by `EnsureEveryShownVisualLowered`.
        var consumed = new HashSet<Id<Visual>>();
        PlaylistScheduler.ValidateDriverCrop(driverVisual);
        ValidateVideoHostEvents(scene.Composition, videoHost?.Id, driverVisual?.Id);
        if (driverVisual != null)
            consumed.Add(driverVisual.Id);

        // At any rate other than 1, the scene is rejected if timed content is present. That means
        // tracks left after removing snapshot transitions, a transcript band, a video-designation
        // host or any linked document. A rate of 1.5 with a single timed event throws.
        if (driverClip.Rate != 1f)
        {
            var tracks = SceneTransitions.WithoutSnapshots(scene.Composition).Tracks;
            if (!tracks.IsEmpty || scene.Composition.Root.FindVisuals(v =>
                    v.Key == SemanticKeys.TranscriptBand()
                    || v.Key == SemanticKeys.DesignationVideo()
                    || v.IsLinkedDocument()).Any())
                throw new NotSupportedException(
                    "A saved playback speed is not yet supported on scenes with timed content (transcript band, linked documents, timed events).");
        }

        var rotation = driverDescriptor.GetRotationDegrees();
        var sourceViewport = GetSourceViewport(scene.Composition, driverKey);
        // `outputRange` includes the hold. `clipRange` covers only the clip's own length and later
        // bounds the clip's audio.
        var outputRange = new TimeRange(TimeSpan.Zero, duration);
        var clipRange = new TimeRange(TimeSpan.Zero, clipDuration);
        var info = _probe.GetMediaInfo(driverClip.Path);
        // The offset of the clip inside its source. Later passes use it to map composition times
        // onto output times.
        var clipBegin = driverClip.SourceRange.Begin;

        // Background wash beneath everything: lowered first in the visuals list,
        // so it sits beneath every host, effect and text.
        var visuals = ImmutableArray.CreateBuilder<VisualElement>();
        var composition = scene.Composition;
        // Runs before any other pass appends to `visuals`, so the background is the first element.
        // The returned colour becomes the timeline's `BackgroundRgb`.
        var bgRgb = await LowerPresentationBackground(composition, canvas, duration,
                rasterizer, workingFolder, stillCache, status, visuals, consumed);

        // The float cast keeps the ratio fractional. At 1920×1080 it gives about 1.778, where
        // integer division would give 1.
        var canvasAspect = canvas.Resolution.Width / (float)canvas.Resolution.Height;
        // Some fields (`plan`, `driverVisual`, `planMeasured`, `companionsByKey`) are assigned
        // further down. Scope members that read them must not run before those assignments.
        var scope = new LoweringScope
        {
            composition = composition, clipBegin = clipBegin, outputDuration = duration, visuals = visuals,
            canvas = canvas, canvasAspect = canvasAspect, stillCache = stillCache, rasterizer = rasterizer,
            workingFolder = workingFolder, status = status, consumed = consumed
        };

        // The documents area: the parent's content area of the visual carrying
        // the documents designation, or the whole canvas when there is none.
        var docsVisual = composition.Root.FindVisuals(v => v.Key == SemanticKeys.DesignationDocs())
            .FirstOrDefault();

        // Areas are in normalized canvas units, so the fallback (0, 0, 1, 1) is the full canvas.
        var docArea = docsVisual != null
            ? ParentContentArea(composition.Root, docsVisual, canvasAspect)
            : new Extent(0f, 0f, 1f, 1f);

        // The documents area at each layout change, in output time; the first
        // entry is the declared area.
        var areaChanges = new List<(TimeSpan Time, Extent Area)> { (TimeSpan.Zero,
            (docsVisual?.Layout as Anchored) is { } vLayout
                ? ComposeAnchored(docArea, vLayout, canvasAspect)
                : docArea) };

        // Each event on the documents visual that patches an anchored layout adds a change. Its
        // time is clamped into the output, and its area is composed against the same parent area
        // as the declared one.
        if (docsVisual != null)
            foreach (var e in GetEventsFor(composition, docsVisual.Id))
                if (e.Patch.Layout is Anchored l)
                    areaChanges.Add((ClampToOutput(e.Position, clipBegin, duration),
                        ComposeAnchored(docArea, l, canvasAspect)));

        // Searches from the root, so nested linked documents appear here as containers too. They
        // also appear as inner clips of their outer container.
        var clips = composition.Root.FindVisuals(v => v.IsLinkedDocument()).ToList();

        // Every linked document is lowered here, so every descendant is
        // excluded from the media passes.
        var spineDescendants = new HashSet<Id<Visual>>();

        foreach (var linkedDocument in clips)
        {
            consumed.Add(linkedDocument.Id);

            foreach (var descendant in linkedDocument.FindVisuals(_ => true))
                spineDescendants.Add(descendant.Id);
        }

        // Descendants are consumed as well, so the final check does not report them, and they are
        // also kept out of the layer plan below.
        consumed.UnionWith(spineDescendants);

        // Maps linked-document ids to their played runs. It is used for the motion-video elements
        // here and for the linked audio at the end.
        var linkedRuns = ResolveLinkedRuns(scene, clipBegin, clipDuration, duration);
        foreach (var container in clips)
        {
            // An empty interval list is a document that renders nothing.
            var intervals = GetVisibilityIntervals(
                composition, container, clipBegin, duration);
            if (intervals.Count == 0)
                continue;
            var innerClips = container.FindVisuals(v => v.IsLinkedDocument()).ToList();
            ValidateLinkedClips(composition, container, innerClips);
            var animatedWindows = GetAnimationWindows(composition, container);
            // Cuts each visibility interval wherever the documents area changes, pairing every
            // piece with the area in force over it.
            var pieces = SplitByDocArea(intervals, areaChanges);
            var segment = new SegmentScope
            {
                pieces = pieces, animations = animatedWindows, clips = innerClips,
                owner = new ContainerScope { container = container, scope = scope }
            };
            // With no inner clip there is nothing to sandwich, so the pieces are lowered in one
            // pass with an empty suffix.
            if (innerClips.Count == 0)
            {
                await segment.LowerPieces(null, "");
                continue;
            }

            // The inner clip's area per output piece — computed once here and
            // shared by every run, so the rects cannot drift apart.
            var innerAreas = new Dictionary<string, Dictionary<Id<Visual>, Extent>>(
                    StringComparer.Ordinal);

            foreach (var (_, documentArea) in pieces)
            {
                var innerArea = LinkedContentArea(
                    container, documentArea, canvasAspect);

                // Pieces that resolve to the same inner area share one entry, because the key is
                // built from the area. The costly plan and measurement below run once per distinct
                // area.
                if (innerAreas.ContainsKey(Key(innerArea)))
                    continue;

                // The plan is built from the container's content laid into this area, with the
                // first inner clip as its reference.
                var innerPlan = LinkedLayerPlan(
                    CreateContentComposition(container, innerArea),
                    innerClips[0]);

                // Gathers the ids whose on-screen rectangles are needed: each inner clip's pane,
                // when it has one, plus every popup the plan moved.
                var windowedVisuals = new List<Id<Visual>>();

                foreach (var clip in innerClips)
                {
                    var pane = innerPlan.PaneOf(clip);

                    if (pane != null)
                        windowedVisuals.Add(pane.Id);
                }

                windowedVisuals.AddRange(innerPlan.MovedPopups);

                // When nothing needs measuring, the rasterizer is not called and an empty map is
                // used.
                var measured = windowedVisuals.Count == 0
                    ? new Dictionary<Id<Visual>, LayoutMeasure>()
                    : await rasterizer
                        .Measure(
                            innerPlan.BuildLayer(innerPlan.Beneath, false, null), canvas.Resolution,
                            windowedVisuals, status);

                // A clip with a measured pane is laid out in that pane's surface,
                // deflated by its content inset; a paneless clip falls back to
                // the full canvas.
                var innerAreaByClip = new Dictionary<Id<Visual>, Extent>();

                foreach (var clip in innerClips)
                {
                    // The inset is multiplied by the measured scale before deflating, so it
                    // shrinks with the pane. A clip with no pane, or whose pane went unmeasured,
                    // gets the full canvas.
                    innerAreaByClip[clip.Id] = innerPlan.PaneOf(clip) is { } pane
                            && measured.TryGetValue(pane.Id, out var m)
                        ? Deflate(m.SurfaceBounds, pane.ContentInset * m.Scale)
                        : FullCanvas(canvas);
                }

                // A moved popup that would cover the content has no truthful
                // overlay answer; announce it rather than exporting it.
                foreach (var popup in innerPlan.MovedPopups)
                    if (measured.TryGetValue(popup, out var p)
                        && innerAreaByClip.Values.Any(r => Intersects(r, p.SurfaceBounds)))
                        throw LinkedClipWall(
                            composition, container,
                            "has a callout popup of the page beside it reaching over it");

                // Stored per inner area and then per clip. The run loop below looks entries up in
                // this same shape.
                innerAreas.Add(Key(innerArea), innerAreaByClip);
            }

            // The motion runs are appended between the beneath layer and the above layer, so they
            // appear inside the document's own layering.
            await segment.LowerPieces(segment.BeneathLayer, "/beneath");
            foreach (var clip in innerClips)
                if (linkedRuns.TryGetValue(clip.Id, out var runs))
                    foreach (var run in runs)
                        // A still has no frame sequence to flow through here.
                        if (run.Info.HasMotionVideo())
                            foreach (var interval in intervals)
                            {
                                // The element's window is the overlap of the visibility interval
                                // and the run. For an interval of 2–8 s and a run of 5–12 s it is
                                // 5–8 s. A run of 9–12 s gives end ≤ begin and is skipped.
                                var begin = interval.Begin > run.Begin ? interval.Begin : run.Begin;
                                var end = interval.End < run.End ? interval.End : run.End;
                                if (end <= begin)
                                    continue;

                                var window = new TimeRange(begin, end);
                                var areaPieces = new List<Keyframe<Extent>>();

                                // The window is split again by area changes, so a document that
                                // moves during the run produces a new bounds keyframe at each
                                // move.
                                foreach (var (pieceWindow, pieceDocumentArea) in SplitByDocArea(
                                    [window], areaChanges))
                                {
                                    // The indexer throws on a missing key. The lookup relies on
                                    // the window lying inside an interval whose pieces were all
                                    // keyed in the loop above.
                                    var innerArea = innerAreas[Key(
                                            LinkedContentArea(
                                                container, pieceDocumentArea,
                                                canvasAspect))]
                                        [clip.Id];

                                    // A new keyframe only where the area changes.
                                    if (areaPieces.Count == 0)
                                        areaPieces.Add(new Keyframe<Extent>(TimeSpan.Zero, innerArea, null));
                                    else
                                    {
                                        var last = areaPieces[^1];
                                        if (!last.Value.Equals(innerArea))
                                            areaPieces.Add(new Keyframe<Extent>(pieceWindow.Begin, innerArea, null));
                                    }
                                }

                                // The source is offset to the window's start so the run plays in
                                // step with output time. Opacity follows the container's own
                                // timing over that window.
                                visuals.Add(new()
                                {
                                    Source = run.SourceFrom(begin),
                                    Lifetime = window,
                                    Bounds = new([.. areaPieces]),
                                    Opacity = GetOpacityProperty(
                                        composition, container, clipBegin,
                                        duration, window),
                                    Layout = LayoutMode.Fit,
                                    RotationDegrees = run.RotationDegrees,
                                    SourceViewport = GetSourceViewport(
                                        composition, clip.Key),
                                });
                            }

            await segment.LowerPieces(segment.AboveLayer, "/above");
        }

        var transcriptVisual = composition.Root.FindVisuals(v => v.Key == SemanticKeys.TranscriptBand())
            .FirstOrDefault();

        // The layer plan leaves out the linked documents, the transcript band,
        // every snapshot carrier with its descendants and the background wash.
        var planExcluded = new HashSet<Id<Visual>>(spineDescendants);
        if (transcriptVisual != null)
            planExcluded.Add(transcriptVisual.Id);

        foreach (var snapshot in composition.Root.FindVisuals(v => v.Key.IsSceneSnapshot()))
        {
            planExcluded.Add(snapshot.Id);

            // A snapshot carrier's whole subtree is kept out. `LowerSnapshots` handles these
            // further down.
            foreach (var descendant in snapshot.FindVisuals(_ => true))
                planExcluded.Add(descendant.Id);
        }

        foreach (var background in composition.Root.Children.Where(c => PresentationBackgroundLayer.IsPresentationBackground(c)))
            planExcluded.Add(background.Id);

        // Splits the remaining composition around the driver visual into beneath and above layers,
        // plus partner videos.
        var plan = new CompositionLayerPlan(composition, driverVisual, planExcluded);
        // These assignments must come before the scope members that use them, starting with
        // `IsSecondVideoAnnotation` just below.
        scope.plan = plan;
        scope.driverVisual = driverVisual;

        // Any beneath-layer entry that the scope marks as an annotation on a second video rejects
        // the scene.
        if (plan.Beneath.Any(scope.IsSecondVideoAnnotation))
            throw new NotSupportedException(
                "An annotation or effect on a second video painted beneath the playing video is not yet lowered to export — its still would bake under the partner's held frame (OPAL.md §Next steps, step 2).");

        // A partner whose media descriptor is a 3D model rejects the scene. Video partners go on
        // to be lowered.
        foreach (var partner in plan.Partners)
            if (partner.Key.TryGetMediaDescriptor(out var partnerDescriptor)
                && partnerDescriptor is MediaDescriptor.Model)
                throw new NotSupportedException(
                    "An animated 3D model beside the playing video is not yet lowered to export — the held-frame lowering decodes through ffmpeg, and a model has no file to decode (OPAL.md §Next steps, step 3).");

        foreach (var id in plan.Beneath)
            ClassifyEffect(plan, plan.Visual(id), false);

        // Effects above the video are taken out of the above layer and lowered
        // on their own; a portal callout that is not over a playable moves beneath.
        var effects = new List<(Visual Visual, EffectKind Kind)>();

        // Iterates a copy because the loop removes entries from `plan.Above`.
        foreach (var id in plan.Above.ToList())
        {
            var visual = plan.Visual(id);
            var kind = ClassifyEffect(plan, visual, true);

            if (kind != EffectKind.None)
            {
                effects.Add((visual, kind));
                // A classified effect leaves the above layer and is marked consumed here. It is
                // then lowered on its own in the effect loop below.
                plan.Above.Remove(id);
                consumed.Add(id);
            }
            else if (visual.Style.Fill is Portal && !plan.IsUnderPlayable(id))
                plan.MoveCalloutToBeneath(visual);
        }

        var planMeasured = new Dictionary<Id<Visual>, LayoutMeasure>();
        var measureIds = new List<Id<Visual>>();

        // The driver's pane is measured only when there is no video host. With a host, the video
        // takes the host's bounds instead.
        if (videoHost == null && driverVisual != null)
        {
            var driverPane = plan.PaneOf(driverVisual);

            if (driverPane != null)
                measureIds.Add(driverPane.Id);
        }

        foreach (var partner in plan.Partners)
        {
            var partnerPane = plan.PaneOf(partner);

            if (partnerPane != null)
                measureIds.Add(partnerPane.Id);
        }

        measureIds.AddRange(plan.MovedPopups);
        measureIds.AddRange(effects.Where(e => e.Kind == EffectKind.Backdrop).Select(e => e.Visual.Id));

        // A portal needs two rectangles: the portal visual itself and the content it shows.
        foreach (var (portalVisual, _) in effects.Where(e => e.Kind == EffectKind.Portal))
        {
            measureIds.Add(portalVisual.Id);
            measureIds.Add(((Portal)portalVisual.Style.Fill).ContentId);
        }

        // Everything is measured in a single call on the beneath layer. When there are no ids, the
        // call is skipped and the map stays empty.
        if (measureIds.Count > 0)
            planMeasured = new Dictionary<Id<Visual>, LayoutMeasure>(
                await rasterizer.Measure(
                    plan.BuildLayer(plan.Beneath, false, null), canvas.Resolution,
                    measureIds, status));
        scope.planMeasured = planMeasured;

        var driverBounds = driverVisual != null && videoHost == null
            ? scope.LoweredBounds(driverVisual)
            : FullCanvas(canvas);

        // Covers the rectangles occupied by the driver and each partner. A moved popup whose
        // measured surface touches any of them rejects the scene.
        var occupied = new List<Extent> { driverBounds };

        foreach (var partner in plan.Partners)
            occupied.Add(scope.LoweredBounds(partner));

        foreach (var popup in plan.MovedPopups)
            if (planMeasured.TryGetValue(popup, out var popupMeasure)
                && occupied.Any(r => Intersects(r, popupMeasure.SurfaceBounds)))
                throw new NotSupportedException(
                    "A callout popup that overlaps the video pane is not yet lowered to export — live draws it over the video, which the overlay layer cannot (OPAL.md §Next steps, step 5.1).");

        // Both layers are marked consumed before lowering, including entries added to the beneath
        // layer by the callout moves above.
        foreach (var id in plan.Beneath)
            consumed.Add(id);

        foreach (var id in plan.Above)
            consumed.Add(id);

        // Appended after the background and linked documents but before any video, so this layer
        // paints under the playing video.
        await LowerSteppedLayer(
            plan.BuildLayer(plan.Beneath, false, null), plan.Relevant(plan.Beneath),
            clipBegin, duration, canvas, rasterizer, workingFolder, status, visuals,
            TimelineBlendMode.Normal);

        var companionsByKey = new Dictionary<SemanticKey, CompanionSource>();

        // `TryAdd` keeps the first companion for each key, and later companions with the same key
        // are ignored here.
        foreach (var companion in companions)
            companionsByKey.TryAdd(companion.Stamp.Key, companion);
        scope.companionsByKey = companionsByKey;

        // Partners are split by paint order. Those painting before the driver are appended now,
        // the rest after the video.
        foreach (var partner in plan.Partners.Where(scope.PaintsBeforeDriver))
            scope.LowerPartner(partner);

        if (!scene.IsVideoHidden && info.HasMotionVideo())
        {
            // With no host, the video fills the driver bounds for the whole output range, hold
            // included.
            if (videoHost == null)
                visuals.Add(new()
                {
                    Source = driverClip,
                    Lifetime = outputRange,
                    Bounds = driverBounds,
                    Layout = LayoutMode.Fit,
                    RotationDegrees = rotation,
                    SourceViewport = sourceViewport,
                });
            else
            {
                var hostBounds = GetBoundsProperty(composition, videoHost, canvas, clipBegin, duration);

                // With a host, one element is added per visibility interval. The source start is
                // offset by `clipBegin`, and the end is capped at the clip's source end. For
                // example, with `clipBegin` 30 s, an occurrence of 0–12 s and a source end of 40
                // s, the source range is 30–40 s.
                foreach (var occurrence in GetVisibilityIntervals(composition, videoHost, clipBegin, duration))
                    visuals.Add(new()
                    {
                        Source = new MediaSource.VideoFile(
                            driverClip.Path,
                            new TimeRange(
                                clipBegin + occurrence.Begin,
                                Earlier(clipBegin + occurrence.End, driverClip.SourceRange.End)),
                            1f, default),
                        Lifetime = occurrence,
                        Bounds = hostBounds,
                        Opacity = GetOpacityProperty(composition, videoHost, clipBegin, duration, occurrence),
                        Layout = LayoutMode.Fit,
                        RotationDegrees = rotation,
                        SourceViewport = sourceViewport,
                    });
            }
        }

        foreach (var partner in plan.Partners.Where(scope.PaintsAfterDriver))
            scope.LowerPartner(partner);

        // Sorted so that the effects and the layers flattened between them follow paint order.
        effects.Sort(scope.ComparePaintOrder);

        var remainingAbove = new HashSet<Id<Visual>>(plan.Above);
        var portalHoles = new HashSet<Id<Visual>>();

        foreach (var (effectVisual, kind) in effects)
        {
            // Everything painted beneath the effect is flattened first.
            var layer = new HashSet<Id<Visual>>(remainingAbove.Where(new EffectScope { effectVisual = effectVisual, scope = scope }.PaintsUpToEffect));
            // Removing the flattened ids means each above visual is lowered in exactly one of
            // these passes or in the final one.
            remainingAbove.ExceptWith(layer);

            await LowerSteppedLayer(
                plan.BuildLayer(layer, false, portalHoles), plan.Relevant(layer),
                clipBegin, duration, canvas, rasterizer, workingFolder, status, visuals,
                TimelineBlendMode.Normal);

            switch (kind)
            {
                case EffectKind.Backdrop:
                    await LowerBackdrop(
                        plan, effectVisual, scope.MeasureOf(effectVisual), composition,
                        clipBegin, duration, canvas, rasterizer, workingFolder,
                        stillCache, status, visuals);
                    break;

                case EffectKind.Blend:
                    // The blend visual is lowered alone, with the `true` flag and its own blend
                    // mode.
                    var blended = new HashSet<Id<Visual>> { effectVisual.Id };

                    await LowerSteppedLayer(
                        plan.BuildLayer(blended, true, null), plan.Relevant(blended),
                        clipBegin, duration, canvas, rasterizer, workingFolder, status, visuals,
                        ToTimelineBlendMode(effectVisual.Style.BlendMode));
                    break;

                case EffectKind.Portal:
                    var portal = (Portal)effectVisual.Style.Fill;
                    var portalContent = plan.Visual(portal.ContentId);
                    // Resolves what the portal shows, and at what rotation, from the driver or the
                    // companions.
                    var (contentSource, contentRotation) = PortalContentSource(
                        portalContent, driverVisual, driverClip, rotation, companionsByKey);

                    await LowerPortal(
                        effectVisual, plan, contentRotation, composition, scope.MeasureOf(portalContent),
                        clipBegin, duration, canvas, rasterizer, workingFolder, stillCache, status,
                        contentSource, visuals, scope.MeasureOf(effectVisual));

                    // The portal visual returns to the above set, and it is recorded as a hole
                    // passed to every later `BuildLayer` call.
                    remainingAbove.Add(effectVisual.Id);
                    portalHoles.Add(effectVisual.Id);
                    break;
            }
        }

        // Flattens whatever above visuals no effect claimed, so they land over all the effects.
        await LowerSteppedLayer(
            plan.BuildLayer(remainingAbove, false, portalHoles), plan.Relevant(remainingAbove),
            clipBegin, duration, canvas, rasterizer, workingFolder, status, visuals,
            TimelineBlendMode.Normal);

        // The transcript band: a piped video over the band's area, shown over
        // each visibility interval of the band visual.
        if (transcriptVisual?.Style.Fill is Transcript transcript)
        {
            consumed.Add(transcriptVisual.Id);

            var bandParentArea = ParentContentArea(
                composition.Root, transcriptVisual, canvasAspect);

            var bandArea = transcriptVisual.Layout is Anchored bandLayout
                ? ComposeAnchored(bandParentArea, bandLayout, canvasAspect)
                : bandParentArea;

            var bandIntervals = GetVisibilityIntervals(
                composition, transcriptVisual, clipBegin, duration);

            if (bandIntervals.Count > 0)
            {
                var bandSize = canvas.Resolution;

                // The band area is converted to whole pixels. For example, X 0.1 and width 0.8 on
                // a 1920-wide canvas become 192 and 1536.
                var bandExtent = new Extent(
                MathF.Round(bandArea.X * bandSize.Width),
                MathF.Round(bandArea.Y * bandSize.Height),
                MathF.Round(bandArea.Width * bandSize.Width),
                MathF.Round(bandArea.Height * bandSize.Height));

                var bandEncodeSize = new SizeI((int)bandExtent.Width, (int)bandExtent.Height);

                var modelWidth = ModelHeight * bandSize.Width / bandSize.Height;
                // The path is derived from the current count. `Add` throws if the path is already
                // present.
                var masterPath = $"band/{pipeSources.Count}";

                // The band source spans `clock.Duration` plus the hold, starting at `clipBegin`.
                pipeSources.Add(masterPath, new TranscriptBandPipeSource(
                    transcript, new Extent(0f, 0f, bandArea.Width * modelWidth, bandArea.Height * ModelHeight), canvasAspect,
                    bandEncodeSize, new(clipBegin, clipBegin + clock.Duration + holdDuration)));

                var masterSource = new MediaSource.PipeVideo(
                masterPath, bandEncodeSize, clock.Duration + holdDuration);

                // Every interval reuses the one piped master source and shows only over its own
                // occurrence.
                foreach (var occurrence in bandIntervals)
                    visuals.Add(new()
                    {
                        Source = masterSource,
                        Lifetime = occurrence,
                        Bounds = bandExtent,
                        Layout = LayoutMode.Fit,
                    });
            }
        }

        // Appended after the band, so snapshots come last in the list. The returned wipe becomes
        // the timeline's `EntranceWipe`.
        var wipe = await LowerSnapshots(visuals, scene.Composition, canvas, clipBegin, duration,
            rasterizer, workingFolder, status);

        // A snapshot carrier is not scene content, so the media passes leave it out.
        foreach (var carrier in scene.Composition.Root.FindVisuals(v => v.Key.IsSceneSnapshot()))
            consumed.Add(carrier.Id);

        // Receives the driver key along with the consumed set, which by now includes the snapshot
        // carriers.
        EnsureEveryShownVisualLowered(scene.Composition, consumed, driverKey);

        // Audio: the clip's own audio over its played range, then every
        // companion's and every linked run's audio.
        var audio = ImmutableArray.CreateBuilder<AudioElement>();
        // The clip's audio spans only `clipRange`, so the hold has no driver audio. A gain of zero
        // or below drops the clip's audio entirely.
        if (info.HasAudio && scene.AudioGain > 0f)
            audio.Add(new()
            {
                Source = driverClip,
                Lifetime = clipRange,
                Gain = scene.AudioGain,
            });

        AddCompanionAudio(audio, companions);
        AddLinkedAudio(audio, linkedRuns);

        // Output length is `duration`, meaning played length plus hold. Visual elements keep the
        // order in which they were appended.
        return new Timeline()
        {
            Canvas = canvas,
            Duration = duration,
            VisualElements = visuals.ToImmutable(),
            AudioElements = audio.ToImmutable(),
            EntranceWipe = wipe,
            BackgroundRgb = bgRgb,
        };
    }
}
