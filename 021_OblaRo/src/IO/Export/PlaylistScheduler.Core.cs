using System.Collections.Immutable;
using System.Globalization;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// Turns playlist scenes into timelines: a fixed-duration scene into stills over its duration, a
/// media-driven scene into its playing video with the overlays lowered around it. A profile
/// without video keeps only the scenes' sound.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPlaylistScheduler))]
public partial class PlaylistScheduler : IPlaylistScheduler
{
    public PlaylistScheduler(IAudiovisualProbe probe)
    {
        _probe = probe;
    }

    readonly IAudiovisualProbe _probe;

    /// <summary>The composition's model height, the unit content insets are measured in.</summary>
    private const float ModelHeight = DesignationLayouts.ModelHeight;

    public async Task<IReadOnlyList<Timeline>> Schedule(
        IReadOnlyList<PlaylistScene> scenes,
        EncodingProfile profile,
        ISceneRasterizer rasterizer,
        string workingFolder,
        Dictionary<string, ExportPipeSource> pipeSources,
        IExecutionStatus status,
        Dictionary<string, string>? stillCache = null)
    {
        stillCache ??= new Dictionary<string, string>(StringComparer.Ordinal);
        var canvas = new RenderCanvas(profile.Resolution, profile.FrameRate);
        var timelines = new List<Timeline>(scenes.Count);
        foreach (var scene in scenes)
        {
            status.ThrowIfCancellationRequested();
            timelines.Add(scene.Clock switch
            {
                // Without video nothing is drawn: a still scene is silence for its duration.
                SceneClock.Fixed still when !profile.HasVideo => new Timeline { Canvas = canvas, Duration = still.Duration },
                SceneClock.Fixed still => await ScheduleStaticScene(scene, still, canvas, rasterizer, workingFolder, stillCache, status),
                SceneClock.Media media when !profile.HasVideo => ScheduleAudioOnlyMediaScene(scene, media, canvas),
                SceneClock.Media media when IsModelDriven(scene) => await ScheduleModelScene(scene, media, canvas, rasterizer,
                    workingFolder, stillCache, pipeSources, status),
                SceneClock.Media media => await ScheduleMediaScene(scene, media, canvas, rasterizer, workingFolder, stillCache,
                    pipeSources, status),
                _ => throw new NotSupportedException($"A scene clock of kind {scene.Clock.GetType().Name} is not exported.")
            });
        }

        return timelines;
    }

    /// <summary>
    /// Refuses a reveal animation on the scene's content: only a scene transition's snapshot wipes,
    /// and <see cref="LowerSnapshots"/> lowers it.
    /// </summary>
    private static void ValidateNoRevealEvents(Graphics.Composition.Composition composition)
    {
        var snapshots = composition.Root.FindVisuals(v => v.Key.IsSceneSnapshot()).Select(v => v.Id).ToHashSet();
        foreach (var track in composition.Tracks)
            foreach (var trackEvent in track.Events)
                if (trackEvent.Patch.Reveal is not null && !snapshots.Contains(trackEvent.Patch.VisualId))
                    throw new NotSupportedException(
                        "A reveal animation on the scene's content is not yet lowered to export; only a scene transition wipes.");
    }

    /// <summary>
    /// The presentation background, lowered beneath everything; answers the solid colour as 0xRRGGBB.
    /// </summary>
    private static Task<uint> LowerPresentationBackground(Graphics.Composition.Composition composition, RenderCanvas canvas,
        TimeSpan duration, ISceneRasterizer rasterizer, string workingFolder, Dictionary<string, string> stillCache,
        IExecutionStatus status, ImmutableArray<VisualElement>.Builder visuals, HashSet<Id<Visual>>? consumed = null) =>
        LowerPresentationBackgrounds(composition, consumed, canvas, stillCache, rasterizer, workingFolder, status, visuals, duration);

    /// <summary>A composition holding one presentation background layer alone.</summary>
    private static Graphics.Composition.Composition CreateBackgroundComposition(Visual background)
    {
        VisualBuilder builder = new(SemanticKeys.Root()) { Layout = Layout.Root.Instance };
        builder.AddChild(VisualBuilder.FromVisual(background));
        return new Graphics.Composition.Composition { Root = builder.Build() };
    }

    /// <summary>The scene's transition snapshots, topmost; answers the entrance wipe, if one is lowered as such.</summary>
    private static Task<TimelineWipe?> LowerSnapshots(ImmutableArray<VisualElement>.Builder visuals,
        Graphics.Composition.Composition composition, RenderCanvas canvas, TimeSpan clipBegin, TimeSpan duration,
        ISceneRasterizer rasterizer, string workingFolder, IExecutionStatus status) =>
        RasterizeSnapshotWipeAsync(composition, duration, clipBegin, visuals, canvas, rasterizer, workingFolder, status);

    /// <summary>The snapshot alone, with its reveal event on the cue clock, for the wipe's image sequence.</summary>
    private static Graphics.Composition.Composition CreateSnapshotWipeComposition(Visual snapshot, TrackEvent revealEvent)
    {
        VisualBuilder builder = new(SemanticKeys.Root()) { Layout = Layout.Root.Instance };
        builder.AddChild(VisualBuilder.FromVisual(snapshot));
        return new Graphics.Composition.Composition
        {
            Root = builder.Build(),
            Tracks = [new Track { Clock = ClockKeys.Cue, Events = [revealEvent] }]
        };
    }

    /// <summary>
    /// A canvas-sized mask of the visual, white where it paints, at the cue position; one raster per
    /// visual, position and size.
    /// </summary>
    private static async Task<string> RasterizeMask(CompositionLayerPlan plan, Id<Visual> target, TimeSpan cuePosition,
        RenderCanvas canvas, ISceneRasterizer rasterizer, string workingFolder, Dictionary<string, string> stillCache,
        IExecutionStatus status)
    {
        var key = string.Create(CultureInfo.InvariantCulture,
            $"mask/{target}@{cuePosition.Ticks}@{canvas.Resolution.Width}x{canvas.Resolution.Height}");
        if (!stillCache.TryGetValue(key, out var mask))
        {
            mask = await rasterizer.RasterizeStill(plan.BuildMask(target), canvas.Resolution, workingFolder, status, cuePosition);
            stillCache.Add(key, mask);
        }

        return mask;
    }

    /// <summary>
    /// An Obscure/Focus over the playing video: its region as a mask at the start of each shown
    /// interval, blurred or pixelated by the renderer; sizes scale to canvas pixels by the measure.
    /// </summary>
    private static async Task LowerBackdrop(CompositionLayerPlan plan, Visual effectVisual, LayoutMeasure measure,
        Graphics.Composition.Composition composition, TimeSpan clipBegin, TimeSpan duration, RenderCanvas canvas,
        ISceneRasterizer rasterizer, string workingFolder, Dictionary<string, string> stillCache,
        IExecutionStatus status, ImmutableArray<VisualElement>.Builder visuals)
    {
        var backdrop = (Brush.Backdrop)effectVisual.Style.Fill;
        var (kind, size) = backdrop switch
        {
            Brush.Blur blur => (BackdropKind.Blur, blur.BlurRadius),
            Brush.Pixelate pixelate => (BackdropKind.Pixelize, pixelate.CellSize),
            _ => throw new NotSupportedException($"The effect on '{effectVisual.Key.Value}' is not lowered to export.")
        };
        var effect = new BackdropEffect(kind, size * measure.Scale, backdrop.Tint.Argb, backdrop.Invert);

        foreach (var interval in GetVisibilityIntervals(composition, effectVisual, clipBegin, duration))
        {
            var mask = await RasterizeMask(plan, effectVisual.Id, clipBegin + interval.Begin, canvas, rasterizer,
                workingFolder, stillCache, status);
            visuals.Add(new VisualElement
            {
                Source = new MediaSource.ImageFile(mask),
                Lifetime = interval,
                Bounds = FullCanvas(canvas),
                Opacity = GetOpacityProperty(composition, effectVisual, clipBegin, duration, interval),
                Layout = LayoutMode.Stretch,
                Backdrop = effect
            });
        }
    }

    /// <summary>
    /// What a painting visual needs beside a still: a backdrop, blend or callout over the playing
    /// video is lowered on its own. Beneath the video a callout on a playing video cannot be.
    /// </summary>
    private static EffectKind ClassifyEffect(CompositionLayerPlan plan, Visual visual, bool aboveVideo)
    {
        var kind = visual.Style.Fill switch
        {
            Brush.Backdrop => EffectKind.Backdrop,
            Brush.Portal portal when plan.IsPlayable(portal.ContentId) => EffectKind.Portal,
            _ when visual.Style.BlendMode is not (BlendMode.Normal or BlendMode.SrcOver) => EffectKind.Blend,
            _ => EffectKind.None
        };

        if (!aboveVideo && kind == EffectKind.Portal)
            throw new NotSupportedException(
                $"The callout '{visual.Key.Value}' on a playing video is painted beneath the video, which is not lowered to export.");
        // An unlowered blend mode is refused before anything is rasterized.
        if (aboveVideo && kind == EffectKind.Blend)
            ToTimelineBlendMode(visual.Style.BlendMode);
        return kind;
    }

    private static TimelineBlendMode ToTimelineBlendMode(BlendMode mode) => mode switch
    {
        BlendMode.Normal or BlendMode.SrcOver => TimelineBlendMode.Normal,
        BlendMode.Multiply => TimelineBlendMode.Multiply,
        BlendMode.Screen => TimelineBlendMode.Screen,
        BlendMode.Overlay => TimelineBlendMode.Overlay,
        BlendMode.Darken => TimelineBlendMode.Darken,
        BlendMode.Lighten => TimelineBlendMode.Lighten,
        BlendMode.ColorDodge => TimelineBlendMode.ColorDodge,
        BlendMode.ColorBurn => TimelineBlendMode.ColorBurn,
        BlendMode.HardLight => TimelineBlendMode.HardLight,
        BlendMode.SoftLight => TimelineBlendMode.SoftLight,
        BlendMode.Difference => TimelineBlendMode.Difference,
        BlendMode.Exclusion => TimelineBlendMode.Exclusion,
        _ => throw new NotSupportedException(
            $"An annotation drawn over the playing video with the {mode} blend mode is not lowered to export.")
    };

    /// <summary>A crop of a video the export cannot lower, described; null when there is none.</summary>
    private static string? DescribeUnloweredCrop(Visual visual) => visual.ClippingMask switch
    {
        Geometry.Empty or Geometry.Content => null,
        Geometry.LayoutBounds { RelativeCornerRadius: var radius } when radius.Equals(default(Size)) => null,
        var mask => $"a {mask.GetType().Name.ToLowerInvariant()} clipping mask"
    };

    private static void ValidateDriverCrop(Visual? driverVisual)
    {
        if (driverVisual is not null && DescribeUnloweredCrop(driverVisual) is { } crop)
            throw new NotSupportedException(
                $"The playing video '{driverVisual.Key.Value}' has a crop expressed as {crop}, which is not yet lowered to export.");
    }

    /// <summary>
    /// The video host is lowered from its visibility, layout and opacity alone, and it carries the
    /// video: any other change to it, or a change to the video itself, would be lost.
    /// </summary>
    private static void ValidateVideoHostEvents(Graphics.Composition.Composition composition, Id<Visual>? videoHostId,
        Id<Visual>? driverId)
    {
        if (videoHostId is not { } hostId)
            return;

        foreach (var trackEvent in composition.Tracks.SelectMany(t => t.Events))
        {
            var patch = trackEvent.Patch;
            bool lowered = patch.VisualId == hostId
                ? patch is { Geometry: null, ClippingMask: null, Reveal: null, Camera: null }
                : patch.VisualId != driverId
                  || patch is { Geometry: null, Layout: null, ClippingMask: null, IsVisible: null, Opacity: null, Reveal: null, Camera: null };
            if (!lowered)
                throw new NotSupportedException(
                    "A change to the designation video's pane other than showing, hiding, moving or fading it is not yet lowered to export.");
        }
    }

    /// <summary>
    /// Refuses a scene that shows a painting or playing visual no pass lowered, rather than exporting
    /// it without.
    /// </summary>
    private static void EnsureEveryShownVisualLowered(Graphics.Composition.Composition composition,
        HashSet<Id<Visual>> consumed, SemanticKey driverKey)
    {
        foreach (var visual in new CompositionLayerPlan(composition, null, []).Shown)
        {
            if (consumed.Contains(visual.Id) || visual.Key == driverKey
                || !(visual.Paints() || CompositionLayerPlan.IsPlayable(visual)))
                continue;
            throw new NotSupportedException($"'{visual.Key.Value}' is shown in the scene but is not yet lowered to export.");
        }
    }

    private static bool IsPlayable(Visual visual) => CompositionLayerPlan.IsPlayable(visual);

    /// <summary>Whether two rectangles share any area.</summary>
    private static bool Intersects(Extent a, Extent b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    /// <summary>An area as a key, to three decimals.</summary>
    private static string Key(Extent area) =>
        string.Create(CultureInfo.InvariantCulture, $"{area.X:0.###},{area.Y:0.###},{area.Width:0.###},{area.Height:0.###}");

    /// <summary>The colour a channel is folded by.</summary>
    private struct ColorScope
    {
        public Color color;
    }

    /// <summary>
    /// What the lowering of one media scene shares: the scene, the output, and — once planned — the
    /// layer plan with its measures and the companion videos.
    /// </summary>
    private sealed partial class LoweringScope
    {
        public Graphics.Composition.Composition composition;
        public TimeSpan clipBegin;
        public TimeSpan outputDuration;
        public ImmutableArray<VisualElement>.Builder visuals;
        public RenderCanvas canvas;
        public float canvasAspect;
        public Dictionary<string, string> stillCache;
        public ISceneRasterizer rasterizer;
        public string workingFolder;
        public IExecutionStatus status;
        public HashSet<Id<Visual>> consumed;
        public CompositionLayerPlan plan;
        public Visual? driverVisual;
        public Dictionary<Id<Visual>, LayoutMeasure> planMeasured;
        public Dictionary<SemanticKey, CompanionSource> companionsByKey;

        /// <summary>
        /// Where a video is laid out: its measured pane's surface, less the pane's content inset, or
        /// the whole canvas.
        /// </summary>
        internal Extent LoweredBounds(Visual visual) =>
            plan.PaneOf(visual) is { } pane && planMeasured.TryGetValue(pane.Id, out var measure)
                ? Deflate(measure.SurfaceBounds, pane.ContentInset * measure.Scale)
                : FullCanvas(canvas);

        internal LayoutMeasure MeasureOf(Visual visual) =>
            planMeasured.TryGetValue(visual.Id, out var measure)
                ? measure
                : throw new NotSupportedException($"'{visual.Key.Value}' could not be measured for export.");

        /// <summary>Whether the visual sits on a playing video other than the driver.</summary>
        internal bool IsSecondVideoAnnotation(Id<Visual> id)
        {
            for (var parent = plan.Parent(id); parent is not null; parent = plan.Parent(parent.Id))
                if (plan.IsPlayable(parent.Id))
                    return parent.Id != driverVisual?.Id;
            return false;
        }
    }
}
