using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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
using MediaDescriptor = OblaRo.Graphics.Media.MediaDescriptor;

namespace OblaRo.IO.Export;

/// <summary>
/// Schedules playlist scenes into export timelines. Resources are shared by reference.
/// </summary>
public partial class PlaylistScheduler : IPlaylistScheduler
{
    /// <summary>
    /// A media scene that plays no video: it lasts its played length plus its hold, carrying the
    /// scene's own audio, its companion videos' audio and its linked runs' audio.
    /// </summary>
    private Timeline ScheduleAudioOnlyMediaScene(
        PlaylistScene scene, SceneClock.Media clock, RenderCanvas canvas)
    {
        if (IsModelDriven(scene))
            // The model drives the clock: the scene lasts the clock's length plus its hold,
            // with no audio scheduled.
            return new Timeline
            {
                Canvas = canvas,
                Duration = clock.Duration + HoldDuration(scene)
            };

        var (mediaSource, sceneLength) = ResolveClockDriver(scene, clock, out _, out _);

        var info = _probe.GetMediaInfo(mediaSource.Path);
        var companions = ResolveCompanions(scene);

        var audioBuilder = ImmutableArray.CreateBuilder<AudioElement>();
        // A zero or negative gain, or a source without audio, adds no element for the scene's own
        // media.
        if (info.HasAudio && scene.AudioGain > 0)
            audioBuilder.Add(new AudioElement
            {
                Source = mediaSource,
                Lifetime = new TimeRange(TimeSpan.Zero, sceneLength),
                Gain   = scene.AudioGain
            });

        AddCompanionAudio(audioBuilder, companions);

        // The scene lasts as long as the longest of its own played length and its companions'
        // played durations.
        var duration = LongestPlayedDuration(sceneLength, scene, companions);

        // Linked runs are resolved against the length including the hold, so their audio can run
        // through the hold.
        AddLinkedAudio(audioBuilder,
            ResolveLinkedRuns(scene, mediaSource.SourceRange.Begin, sceneLength, duration + HoldDuration(scene)));

        return new Timeline
        {
            Canvas        = canvas,
            Duration      = duration + HoldDuration(scene),
            AudioElements = audioBuilder.ToImmutable()
        };
    }

    /// <summary>
    /// How long the scene stays on air after its media ends: its hold when it advances on its own.
    /// </summary>
    private static TimeSpan HoldDuration(PlaylistScene scene) =>
        scene.AutoAdvance && scene.HoldAfterEnd > TimeSpan.Zero ? scene.HoldAfterEnd : TimeSpan.Zero;

    private static TimeSpan Earlier(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>
    /// Whether the scene's clock is driven by an animated model.
    /// </summary>
    private static bool IsModelDriven(PlaylistScene scene) =>
        scene.Composition.MediaClockDriver is { } driver
        && driver.TryGetMediaDescriptor(out var driving)
        && driving is MediaDescriptor.Model animated
        && animated.IsAnimated;

    /// <summary>
    /// A scene whose clock is an animated model: its presentation background is lowered first, the
    /// scene's own frames (without snapshots and presentation background) are piped over the full
    /// canvas from the model's begin, and its snapshots become the entrance wipe.
    /// </summary>
    private static async Task<Timeline> ScheduleModelScene(
        PlaylistScene scene, SceneClock.Media clock, RenderCanvas canvas,
        ISceneRasterizer rasterizer, string workingFolder,
        Dictionary<string, string> stillCache,
        Dictionary<string, ExportPipeSource> pipeSources, IExecutionStatus status)
    {
        ValidateNoRevealEvents(scene.Composition);

        // The caller must pass a model-driven scene. Otherwise the null-forgiving Value or the
        // Model cast throws.
        scene.Composition.MediaClockDriver!.Value.TryGetMediaDescriptor(out var driving);
        var clipBegin = ((MediaDescriptor.Model)driving).Begin;

        var duration = clock.Duration + HoldDuration(scene);

        // The presentation background is lowered on its own, so the scene frames leave it out.
        var clockRange = new TimeRange(clipBegin, clipBegin + duration);
        var visuals = ImmutableArray.CreateBuilder<VisualElement>();
        // The background's elements enter the list before the scene-frame element added below.
        var backgroundRgb = await LowerPresentationBackground(
            scene.Composition, canvas, duration, rasterizer, workingFolder, stillCache, status, visuals, null);
        // The count gives a fresh key only while entries are never removed. Add throws on a
        // duplicate.
        var sceneKey = $"scene/{pipeSources.Count}";
        pipeSources.Add(sceneKey, new SceneFramePipeSource(
            PresentationBackgroundLayer.WithoutPresentationBackground(SceneTransitions.WithoutSnapshots(scene.Composition)),
            canvas.Resolution, clockRange));
        visuals.Add(new VisualElement
        {
            Source   = new MediaSource.PipeVideo(sceneKey, canvas.Resolution, duration),
            Lifetime = new TimeRange(TimeSpan.Zero, duration),
            Bounds   = FullCanvas(canvas),
            Layout   = LayoutMode.Cover
        });

        var wipe = await LowerSnapshots(visuals, scene.Composition, canvas, clipBegin, duration,
            rasterizer, workingFolder, status);

        return new Timeline
        {
            Canvas         = canvas,
            Duration       = duration,
            VisualElements = visuals.ToImmutable(),
            EntranceWipe   = wipe,
            BackgroundRgb  = backgroundRgb
        };
    }

    private static Extent FullCanvas(RenderCanvas canvas) =>
        new(0, 0, canvas.Resolution.Width, canvas.Resolution.Height);

    /// <summary>
    /// A colour channel scaled by the captured colour's alpha.
    /// </summary>
    private static uint Folded(byte channel, ref ColorScope scope) =>
        (uint)Math.Round(channel * scope.color.A / 255.0);

    /// <summary>The geometry keyframe at or before <paramref name="at"/> (keys ascending, from zero).</summary>
    internal static Extent AreaAt(List<(TimeSpan At, Extent Geometry)> areas, TimeSpan at)
    {
        // The first key is the fallback for times before every key. An empty list throws. Because
        // keys ascend, the last key at or before the time wins.
        var area = areas[0].Geometry;
        foreach (var (keyAt, geometry) in areas)
            if (keyAt <= at)
                area = geometry;

        return area;
    }

    private sealed record CompanionSource(
        SceneCompanionMedia Stamp,
        MediaSource.VideoFile Source,
        TimeSpan PlayedDuration,
        IAudiovisualInfo Info,
        float RotationDegrees)
    {
        /// <summary>
        /// The source as shown from <paramref name="outputBegin"/> on, skipping what already played
        /// at its rate.
        /// </summary>
        public MediaSource.VideoFile SourceFrom(TimeSpan outputBegin)
        {
            if (outputBegin <= TimeSpan.Zero)
                return Source;

            // Output time scales by the rate. For example, outputBegin 4s at rate 1.5 skips 6s of
            // source.
            var sourceBegin = Source.SourceRange.Begin + TimeSpan.FromTicks(
                (long)Math.Round(outputBegin.Ticks * (double)Source.Rate));
            // A begin at or past the range's end would leave an empty or inverted range.
            if (sourceBegin >= Source.SourceRange.End)
                throw new NotSupportedException(
                    $"The video '{Path.GetFileName(Source.Path)}' beside the playing one is shown only after it has finished " +
                    "playing, which is not yet lowered to export (it would show its last frame).");

            return Source with {SourceRange = new TimeRange(sourceBegin, Source.SourceRange.End)};
        }
    }

    /// <summary>
    /// One linked video run: its source range, where it begins in output time and in its source,
    /// and how far it plays (<see cref="PlayEnd"/>) and lasts (<see cref="End"/>).
    /// </summary>
    private sealed class LinkedRun
    {
        public required string Path { get; init; }
        public required TimeRange Range { get; init; }
        public required IAudiovisualInfo Info { get; init; }
        public required float RotationDegrees { get; init; }
        public required TimeSpan Begin { get; init; }
        public required TimeSpan SourceBegin { get; init; }
        public required bool IsPlaying { get; init; }

        /// <summary>
        /// Whether the run was carried in; such a run that has not yet played shows the frame that
        /// is on screen at its instant.
        /// </summary>
        public bool IsCarried { get; init; }

        public bool Muted { get; init; }
        public float Rate { get; init; } = 1f;
        public float Volume { get; init; } = 1f;

        public TimeSpan? PausedAt { get; set; }

        public TimeSpan PlayEnd { get; set; }
        public TimeSpan End { get; set; }

        /// <summary>
        /// The source time reached at <see cref="PlayEnd"/> at the run's rate, capped at the range's
        /// end; <see cref="SourceBegin"/> for a run that does not play.
        /// </summary>
        public TimeSpan SourceEnd
        {
            get
            {
                if (!IsPlaying)
                    return SourceBegin;

                // Output time scales by the rate. For example, 3s played at rate 2 reaches
                // SourceBegin + 6s, then is capped at the range's end.
                var played = SourceBegin + TimeSpan.FromTicks((long)Math.Round((PlayEnd - Begin).Ticks * (double)Rate));
                return played < Range.End ? played : Range.End;
            }
        }

        /// <summary>
        /// The output time the played source span takes at the run's rate;
        /// <see cref="TimeSpan.Zero"/> for a run that plays nothing.
        /// </summary>
        public TimeSpan PlayedSpan
        {
            get
            {
                if (!IsPlaying || SourceEnd <= SourceBegin)
                    return TimeSpan.Zero;

                // This is the inverse of SourceEnd: a 6s source span at rate 2 takes 3s of output.
                // Rate 1 skips the division to avoid rounding.
                return Rate == 1f ? SourceEnd - SourceBegin
                    : TimeSpan.FromTicks((long)Math.Round((SourceEnd - SourceBegin).Ticks / (double)Rate));
            }
        }

        /// <summary>
        /// What actually played, as a video of its own.
        /// </summary>
        public MediaSource.VideoFile PlayedSource =>
            new(Path, new TimeRange(SourceBegin, SourceEnd), Rate, default);

        public MediaSource SourceFrom(TimeSpan outputBegin)
        {
            // A non-playing run whose begin is at or past a non-empty range's end holds that end
            // frame. Otherwise it shows the frame at SourceBegin.
            if (!IsPlaying)
                return Range.End is var end && SourceBegin >= end && end > Range.Begin
                    ? new MediaSource.VideoFrame(Path, end, HoldLast: true)
                    : new MediaSource.VideoFrame(Path, SourceBegin, HoldLast: false);

            // Output time is clamped to PlayEnd, so the source stops advancing once play ends and
            // falls through to the held last frame below.
            var played = (outputBegin < PlayEnd ? outputBegin : PlayEnd) - Begin;
            var at = played <= TimeSpan.Zero ? SourceBegin
                : SourceBegin + TimeSpan.FromTicks((long)Math.Round(played.Ticks * (double)Rate));
            if (at >= SourceEnd)
                return new MediaSource.VideoFrame(Path, SourceEnd, HoldLast: true);

            // A carried run that has not yet played starts on the frame showing at its instant,
            // already held for as long as that frame has been on screen.
            if (IsCarried && played <= TimeSpan.Zero)
            {
                // The earlier grid frame and its held time start the video, so it continues
                // mid-frame rather than showing a fresh frame.
                var (timeOfCarried, heldOnScreen) = FrameUnder(at);
                if (heldOnScreen > TimeSpan.Zero)
                    return new MediaSource.VideoFile(Path, new TimeRange(timeOfCarried, SourceEnd),
                        Rate, heldOnScreen);
            }

            return new MediaSource.VideoFile(Path, new TimeRange(at, SourceEnd), Rate, default);
        }

        /// <summary>
        /// The grid time of the latest frame at or before <paramref name="position"/> and how long,
        /// at the run's rate, it has been showing; the position itself and
        /// <see cref="TimeSpan.Zero"/> when the frame rate is unknown, the position lies on a frame,
        /// or no earlier frame past the range's first exists.
        /// </summary>
        private (TimeSpan Source, TimeSpan HeldOnScreen) FrameUnder(TimeSpan position)
        {
            var frameRate = Info.VideoStream is { AverageFramePerSecond: {Numerator: > 0, Denominator: > 0} } stream
                ? stream.AverageFramePerSecond : default(FractionI);
            if (frameRate.Numerator <= 0 || frameRate.Denominator <= 0)
                return (position, TimeSpan.Zero);

            // The first frame strictly after the position, minus one, is the last frame at or
            // before it. Frame zero or earlier is the range's first frame, so nothing is held.
            var frame = FrameGrid.FirstFrameAtOrAfter(position - Range.Begin + TimeSpan.FromTicks(1), frameRate) - 1;
            if (frame <= 0)
                return (position, TimeSpan.Zero);

            var time = Range.Begin + FrameGrid.TimeOfFrame(frame, frameRate);
            // Equal times mean the position lies exactly on a frame, so nothing has been held yet.
            return time >= position
                ? (position, TimeSpan.Zero)
                : (time, TimeSpan.FromTicks((long)Math.Round((position - time).Ticks / (double)Rate)));
        }
    }
}
