using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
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
    // MARK: - Static scene

    private static async Task<Timeline> ScheduleStaticScene(
        PlaylistScene scene,
        SceneClock.Fixed clock,
        RenderCanvas canvas,
        ISceneRasterizer rasterizer,
        string workingFolder,
        Dictionary<string, string> stillCache,
        IExecutionStatus status)
    {
        // Checked first so an unsupported scene is refused before any rasterizing work is done.
        ValidateNoRevealEvents(scene.Composition);

        // The background and transition snapshots are lowered separately below, so they are taken
        // out of the content to avoid drawing them twice.
        var content = PresentationBackgroundLayer.WithoutPresentationBackground(
            SceneTransitions.WithoutSnapshots(scene.Composition));
        var visuals = ImmutableArray.CreateBuilder<VisualElement>();
        // The content canvas's presentation background — queued as the lowermost
        // visual, so everything else composites over it.
        var backgroundRgb = await LowerPresentationBackground(
            scene.Composition, canvas, clock.Duration, rasterizer, workingFolder,
            stillCache, status, visuals);
        TimelineWipe? entranceWipe;

        // Only Cue tracks with at least one event make the scene animated; empty Cue tracks still
        // allow the single still raster.
        if (content.Tracks.Any(t => t.Clock == ClockKeys.Cue && t.Events.Length > 0))
        {
            // Animated overlays over a still source: the entrances play while the
            // scene is on.
            var animated = new HashSet<Id<Visual>>(
                content.Root.FindVisuals(_ => true).Select(v => v.Id));
            await LowerSteppedLayer(
                content, animated,
                TimeSpan.Zero, clock.Duration, canvas,
                rasterizer, workingFolder, status, visuals);
        }
        else
        {
            // Rasterize the entire composition once, then hold it across the scene.
            var rasterPath = await rasterizer.RasterizeStill(
                content,
                canvas.Resolution,
                workingFolder,
                status);
            visuals.Add(new VisualElement
            {
                Source = new MediaSource.ImageFile(rasterPath),
                Lifetime = new TimeRange(TimeSpan.Zero, clock.Duration),
                Bounds = FullCanvas(canvas),
                Layout = LayoutMode.Native
            });
        }

        // Runs after the content layers so snapshot visuals are added above them in the same
        // builder.
        entranceWipe = await LowerSnapshots(
            visuals,
            scene.Composition,
            canvas,
            TimeSpan.Zero,
            clock.Duration,
            rasterizer,
            workingFolder,
            status);

        return new Timeline
        {
            Canvas = canvas,
            Duration = clock.Duration,
            VisualElements = visuals.ToImmutable(),
            EntranceWipe = entranceWipe,
            BackgroundRgb = backgroundRgb
        };
    }

    // MARK: - Media scene

    /// <summary>
    /// The clock-driver video's on-disk file and its length as played, resolving
    /// the key to the descriptor stamped on the scene.
    /// </summary>
    private static (MediaSource.VideoFile source, TimeSpan playedDuration) ResolveClockDriver(
        PlaylistScene scene,
        SceneClock.Media clock,
        out SemanticKey driverKey,
        out MediaDescriptor descriptor)
    {
        // A media-driven scene cannot be scheduled without a driver, so a missing or unresolvable
        // key fails here rather than producing an empty timeline.
        if (scene.Composition.MediaClockDriver is not { } key
            || !key.TryGetMediaDescriptor(out var desc))
            throw new InvalidOperationException(
                $"A media-driven scene must declare a clock-driver media descriptor.");

        driverKey = key;
        descriptor = desc;

        MediaSource.VideoFile source = desc switch
        {
            MediaDescriptor.Clip clip => new MediaSource.VideoFile(
                clip.Path, clip.TimeRange, clip.PlaybackRate),
            MediaDescriptor.Audiovisual audiovisual => new MediaSource.VideoFile(
                audiovisual.Path, new TimeRange(TimeSpan.Zero, clock.Duration)),
            MediaDescriptor.Model => throw new NotSupportedException(
                $"Animated 3D models cannot be exported to video yet."),
            _ => throw new NotSupportedException(
                $"Clock driver descriptor '{desc}' is not a playable source.")
        };

        // Checked before the division below, where a zero rate would divide by zero and a negative
        // one would give a negative length.
        if (source.Rate <= 0f)
        {
            throw new NotSupportedException(
                $"A saved playback rate must be positive (was {source.Rate}).");
        }

        // A rate above 1 shortens the played length: 10 s of source at rate 2 plays for 5 s of
        // output; at 0.5 it plays for 20 s. The equality test skips rounding for the common unit
        // rate.
        var playedDuration = source.Rate == 1f
            ? clock.Duration
            : TimeSpan.FromTicks(
                (long)Math.Round(clock.Duration.Ticks / (double)source.Rate));

        return (source, playedDuration);
    }

    /// <summary>
    /// Every other video the scene carries as a clock stamp, resolved the same
    /// way the driver video is: through its media descriptor, taking the range
    /// and rate saved on the clock stamp.
    /// </summary>
    private List<CompanionSource> ResolveCompanions(PlaylistScene scene)
    {
        var companions = new List<CompanionSource>();

        if (scene.CompanionMedia.IsDefaultOrEmpty)
            return companions;

        foreach (var stamp in scene.CompanionMedia)
        {
            // A reference that cannot be resolved to a playable file simply does
            // not contribute.
            if (!stamp.Key.TryGetMediaDescriptor(out var descriptor)
                || descriptor is not (MediaDescriptor.Clip or MediaDescriptor.Audiovisual)
                || string.IsNullOrEmpty(descriptor.Path))
                continue;

            var info = _probe.GetMediaInfo(descriptor.Path);

            var range = stamp.Range;

            if (range.IsEmpty)
            {
                // An empty stamp range falls back to the clip's saved range, then to the whole
                // probed file, so an unreadable file length surfaces as a zero duration below.
                range = descriptor is MediaDescriptor.Clip clip && !clip.TimeRange.IsEmpty
                    ? clip.TimeRange
                    : new TimeRange(TimeSpan.Zero, info.Duration);
            }

            if (range.Duration <= TimeSpan.Zero)
            {
                throw new NotSupportedException(
                    $"The length of '{Path.GetFileName(descriptor.Path)}' could not be read, " +
                    $"so the video beside the playing one cannot be exported.");
            }

            // A missing or non-positive saved rate is treated as normal speed instead of being
            // refused, unlike the driver's rate.
            var rate = stamp.Rate > 0f ? stamp.Rate : 1f;

            var playedDuration = rate == 1f
                ? range.Duration
                : TimeSpan.FromTicks((long)Math.Round(range.Duration.Ticks / (double)rate));

            companions.Add(new CompanionSource(
                stamp,
                new MediaSource.VideoFile(descriptor.Path, range, rate),
                playedDuration,
                info,
                descriptor.GetRotationDegrees()));
        }

        return companions;
    }

    /// <summary>
    /// How long the scene plays, in output time: the driver's own play-through,
    /// extended by any companion whose stamp plays longer.
    /// </summary>
    private static TimeSpan LongestPlayedDuration(
        TimeSpan driverDuration,
        PlaylistScene scene,
        List<CompanionSource> companions)
    {
        var longest = driverDuration;

        if (scene.CompanionMedia.IsDefaultOrEmpty)
            return longest;

        foreach (var stamp in scene.CompanionMedia)
        {
            // A stamp that resolved to no companion still counts through its own saved played
            // length, so skipped references can still lengthen the scene.
            var played = companions.Find(c => ReferenceEquals(c.Stamp, stamp))?.PlayedDuration ?? stamp.PlayedDuration;

            if (played > longest)
                longest = played;
        }

        return longest;
    }

    /// <summary>
    /// Adds the audio of each companion video that has any. A companion's level
    /// is the one its stamp saved; a muted or silent companion adds no audio.
    /// </summary>
    private static void AddCompanionAudio(
        ImmutableArray<AudioElement>.Builder audio,
        List<CompanionSource> companions)
    {
        foreach (var companion in companions)
        {
            // Lifetime starts at zero: every companion is assumed to play from the start of the
            // scene.
            if (!companion.Info.HasAudio || companion.Stamp.Muted || companion.Stamp.Volume <= 0f)
                continue;

            audio.Add(new AudioElement
            {
                Source = companion.Source,
                Lifetime = new TimeRange(TimeSpan.Zero, companion.PlayedDuration),
                Gain = companion.Stamp.Volume
            });
        }
    }

    /// <summary>
    /// The video a portal shows: the driver's own, or a companion that plays
    /// motion video. Any other content would have to show a held frame, which is
    /// not lowered to export.
    /// </summary>
    private static (MediaSource.VideoFile source, float rotation) PortalContentSource(
        Visual content,
        Visual? driverVisual,
        MediaSource.VideoFile driverSource,
        float driverRotation,
        Dictionary<SemanticKey, CompanionSource> companionsByKey)
    {
        // With no driver visual every portal shows the driver's video.
        if (driverVisual is null || content.Id == driverVisual.Id)
            return (driverSource, driverRotation);

        // A companion with audio but no motion video is refused, since its portal would show a
        // held frame.
        if (companionsByKey.TryGetValue(content.Key, out var companion)
            && companion.Info.HasMotionVideo())
        {
            return (companion.Source, companion.RotationDegrees);
        }

        throw new NotSupportedException(
            $"A callout on '{content.Key.Value}', a second video that does not play, " +
            $"is not lowered to export — its popup would have to show a held frame " +
            $"(OPAL.md §Next steps, step 5.1).");
    }

    /// <summary>
    /// For each clip playlisted inside a video container, the ordered runs its
    /// playlist produces across the output: when it played, how far through its
    /// own range, and when the Cue clock paused or resumed it within a run.
    /// A clip whose length cannot be read is refused.
    /// </summary>
    private Dictionary<Id<Visual>, List<LinkedRun>> ResolveLinkedRuns(
        PlaylistScene scene,
        TimeSpan clipBegin,
        TimeSpan driverDuration,
        TimeSpan outputDuration)
    {
        var runs = new Dictionary<Id<Visual>, List<LinkedRun>>();
        var composition = scene.Composition;

        foreach (var container in composition.Root.FindVisuals(
            v => v.IsLinkedDocument()))
        {
            foreach (var clip in container.FindVisuals(
                v => v.IsLinkedDocument()))
            {
                // A clip reached through more than one container is resolved only once, from the
                // first container that lists it.
                if (runs.ContainsKey(clip.Id)
                    || !clip.Key.TryGetMediaDescriptor(out var descriptor)
                    || descriptor is not (MediaDescriptor.Clip or MediaDescriptor.Audiovisual)
                    || string.IsNullOrEmpty(descriptor.Path))
                    continue;

                var info = _probe.GetMediaInfo(descriptor.Path);

                // Carried onto this clip, it plays from the position it was carried
                // at — and, when it was playing, it continues to play.
                var stamp = scene.CarriedMedia.IsDefaultOrEmpty
                    ? null
                    : scene.CarriedMedia.FirstOrDefault(s => s.VisualId == clip.Id);

                var range = stamp?.Range;

                if (range is null || range.Value.IsEmpty)
                    range = descriptor is MediaDescriptor.Clip { TimeRange.IsEmpty: false } clipDescriptor
                        ? clipDescriptor.TimeRange
                        : new TimeRange(TimeSpan.Zero, info.Duration);

                if (range.Value.Duration <= TimeSpan.Zero)
                    throw LinkedClipWall(composition, container, "has a length that could not be read");

                var itemRotation = descriptor.GetRotationDegrees();

                var clipRuns = new List<LinkedRun>();

                if (stamp is not null)
                {
                    // The carried position is clamped into the range, so 12 s in a range of 2 s to
                    // 10 s starts at 10 s and, being at the end, is not playing.
                    var begin = stamp.Position < range.Value.Begin
                        ? range.Value.Begin
                        : stamp.Position > range.Value.End
                            ? range.Value.End
                            : stamp.Position;

                    clipRuns.Add(new LinkedRun
                    {
                        Path = descriptor.Path!,
                        Range = range.Value,
                        Info = info,
                        RotationDegrees = itemRotation,
                        Begin = TimeSpan.Zero,
                        SourceBegin = begin,
                        IsPlaying = stamp.IsPlaying && begin < range.Value.End,
                        IsCarried = true,
                        Rate = stamp.Rate > 0f ? stamp.Rate : 1f,
                        Volume = stamp.Volume,
                        Muted = stamp.Muted
                    });
                }
                else
                {
                    // A clip not carried over starts held on its first frame and plays only once a
                    // Play action arrives.
                    clipRuns.Add(new LinkedRun
                    {
                        Path = descriptor.Path!,
                        Range = range.Value,
                        Info = info,
                        RotationDegrees = itemRotation,
                        Begin = TimeSpan.Zero,
                        SourceBegin = range.Value.Begin,
                        IsPlaying = false
                    });
                }

                // The Cue clock's actions on this clip, in order, so a pause or
                // resume lands at the right moment.
                foreach (var (position, action) in GetClockActions(
                    composition, clip.Id, clipBegin, driverDuration))
                {
                    switch (action)
                    {
                        // The pattern variable is unused here; this arm exists only to skip
                        // replays of an unpaused playing run before the general Play arm below.
                        case ClockAction.Play play when clipRuns[^1].IsPlaying && clipRuns[^1].PausedAt is null:
                            // Same clip replayed without a pause — re-triggering the
                            // same run would cut the running video instead of letting it play out.
                            continue;
                        case ClockAction.Play play:
                            // Each Play closes the previous run at its own position, so runs tile
                            // the output without overlap.
                            clipRuns[^1].End = position;
                            clipRuns.Add(new LinkedRun
                            {
                                Path = descriptor.Path!,
                                Range = range.Value,
                                Info = info,
                                RotationDegrees = itemRotation,
                                Begin = position,
                                SourceBegin = range.Value.Begin,
                                IsPlaying = true,
                                Rate = play.Rate > 0f ? play.Rate : 1f,
                                Volume = play.Volume,
                                Muted = play.Muted
                            });

                            break;

                        case ClockAction.Pause:
                            // Only the first pause in a run is kept; later pauses before the next
                            // Play change nothing.
                            if (clipRuns[^1].IsPlaying && clipRuns[^1].PausedAt is null)
                                clipRuns[^1].PausedAt = position;

                            break;
                    }
                }

                // The last run always lasts to the end of the output, which may be longer than the
                // driver when a companion plays longer.
                clipRuns[^1].End = outputDuration;

                // A run the Cue clock paused plays out only to the moment it was
                // paused.
                foreach (var run in clipRuns)
                    run.PlayEnd = run.PausedAt is { } paused && paused < run.End
                        ? paused
                        : run.End;

                // Runs of zero or negative play length are dropped, such as a run closed by a Play
                // at the same instant it began, or one paused at its start. The list can end up
                // empty.
                clipRuns.RemoveAll(run => run.PlayEnd <= run.Begin);
                runs.Add(clip.Id, clipRuns);
            }
        }

        return runs;
    }

    /// <summary>
    /// The recorded Cue clock actions on one playlisted clip, shifted from scene
    /// time to the clip's own time, keeping only those within the driver's length.
    /// </summary>
    private static List<(TimeSpan position, ClockAction action)> GetClockActions(
        Graphics.Composition.Composition composition,
        Id<Visual> visualId,
        TimeSpan clipBegin,
        TimeSpan driverDuration)
    {
        var actions = new List<(TimeSpan position, ClockAction action)>();

        foreach (var track in composition.Tracks)
        {
            if (track.Clock != ClockKeys.Cue)
                continue;

            foreach (var trackEvent in track.Events)
            {
                if (trackEvent.ClockActions.IsDefaultOrEmpty)
                    continue;

                foreach (var action in trackEvent.ClockActions)
                {
                    if (action.VisualId == visualId)
                        actions.Add((trackEvent.Position, action));
                }
            }
        }

        // Position is scene time: the clip's own timeline starts at clipBegin.
        var raw = actions.OrderBy(a => a.position).ToList();
        var converted = new List<(TimeSpan position, ClockAction action)>();

        foreach (var (position, action) in raw)
        {
            // Actions at or before the clip's start collapse onto zero: at clipBegin 4 s, actions
            // at 1 s and 6 s land at 0 s and 2 s.
            var offset = position <= clipBegin ? TimeSpan.Zero : position - clipBegin;

            // Actions at or beyond the driver's length are dropped, even when a companion keeps
            // the output running longer.
            if (offset < driverDuration)
                converted.Add((offset, action));
        }

        return converted;
    }

    /// <summary>
    /// The audio of each playlisted clip's playing runs. A run's level is the one
    /// its Play action set; muted, silent or empty runs add no audio.
    /// </summary>
    private static void AddLinkedAudio(
        ImmutableArray<AudioElement>.Builder audio,
        Dictionary<Id<Visual>, List<LinkedRun>> linkedRuns)
    {
        foreach (var runs in linkedRuns.Values)
            foreach (var run in runs)
            {
                if (!run.IsPlaying
                    || run.Muted
                    || run.Volume <= 0f
                    || !run.Info.HasAudio
                    || run.PlayedSpan < TimeSpan.FromMilliseconds(1))
                    continue;

                audio.Add(new AudioElement
                {
                    Source = run.PlayedSource,
                    Lifetime = new TimeRange(run.Begin, run.Begin + run.PlayedSpan),
                    Gain = run.Volume
                });
            }
    }

    /// <summary>
    /// The layer plan for a scene whose clips play linked media, split at the
    /// first clip.
    /// </summary>
    private static CompositionLayerPlan LinkedLayerPlan(
        Graphics.Composition.Composition content,
        Visual firstClip)
    {
        // Starts with no playable set; callouts above are moved by the checks below instead.
        var plan = new CompositionLayerPlan(content, firstClip, new HashSet<Id<Visual>>());

        // A callout above whose content does not play but lies beneath is moved
        // down beside its content.
        foreach (var id in plan.Above.ToList())
        {
            var visual = plan.Visual(id);

            // A callout on non-playing content that stays above would draw over the wrong layer,
            // so it joins its content beneath.
            if (visual.Style.Fill is Portal portal
                && !plan.IsPlayable(portal.ContentId)
                && plan.Beneath.Contains(portal.ContentId))
            {
                plan.MoveCalloutToBeneath(visual);
            }
        }

        return plan;
    }

    /// <summary>
    /// Checks every clip playlisted inside the video container for content the
    /// export would draw wrongly, before anything is lowered: an animated 3D
    /// model, a crop that cannot be lowered, a callout on a clip, an Obscure or
    /// Focus drawn over a clip, or an annotation over a clip with a blend mode
    /// other than the plain ones.
    /// </summary>
    private static void ValidateLinkedClips(
        Graphics.Composition.Composition composition,
        Visual container,
        List<Visual> clips)
    {
        // With no clips there is nothing to check, including the walk below.
        if (clips.Count == 0)
            return;

        foreach (var clip in clips)
        {
            if (clip.Key.TryGetMediaDescriptor(out var descriptor)
                && descriptor is MediaDescriptor.Model)
            {
                throw LinkedClipWall(
                    composition,
                    container,
                    "is an animated 3D model, which has no file the export can decode");
            }

            // A crop the export cannot lower.
            if (DescribeUnloweredCrop(clip) is { } cropDescription)
            {
                throw LinkedClipWall(
                    composition,
                    container,
                    $"has a crop expressed as {cropDescription}");
            }
        }

        var playable = new HashSet<Id<Visual>>(clips.Select(c => c.Id));

        // Once a playable clip is passed, every descendant counts as drawn over it, however deep
        // it sits.
        void Walk(Visual visual, bool underClip)
        {
            if (visual.Style.Fill is Portal portal && playable.Contains(portal.ContentId))
                throw LinkedClipWall(
                    composition,
                    container,
                    $"has a callout on it");

            if (underClip)
            {
                if (visual.Style.Fill is Backdrop)
                    throw LinkedClipWall(composition, container, "has an Obscure/Focus drawn on it");

                // Only the plain blend modes (Normal paints like SrcOver) are allowed over a clip; any
                // other mode would mix with the moving frames.
                if (visual.Style.BlendMode is not
                    (BlendMode.Normal or BlendMode.SrcOver or BlendMode.DstOver))
                    throw LinkedClipWall(composition, container, $"has an annotation drawn on it with a blend mode ({visual.Style.BlendMode})");
            }

            foreach (var child in visual.Children)
                Walk(child, underClip || playable.Contains(visual.Id));
        }

        // The container itself is not under a clip, so only its descendants of a clip face the
        // Backdrop and blend mode checks.
        Walk(container, underClip: false);
    }

    private static NotSupportedException LinkedClipWall(
        Graphics.Composition.Composition composition,
        Visual container,
        string problem)
    {
        var label = composition.ItemDisplayInfo.TryGetValue(container.Id, out var info)
            ? $"'{info.MediaId}'"
            : "a clip";

        // The time shown is the position of the container's first event that makes it visible;
        // with none, the message names no time.
        var time = GetEventsFor(composition, container.Id)
            .Where(e => e.Patch.IsVisible == true)
            .Select(e => (TimeSpan?)e.Position)
            .FirstOrDefault();

        var at = time is { } t ? $" shown at {t:h\\:mm\\:ss\\.f}" : "";

        return new NotSupportedException(
            $"The linked video {label}{at} {problem}, which is not yet lowered to export " +
            $"(OPAL.md §Next steps, step 4.5). Export without linked documents, or remove the " +
            $"link, to export this scene.");
    }
}
