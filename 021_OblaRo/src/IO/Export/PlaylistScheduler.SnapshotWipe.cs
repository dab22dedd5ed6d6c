using System.Collections.Immutable;
using System.Runtime.InteropServices;
using OblaRo.Collections;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Text;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
///   Compiles a rotation <see cref="Playlist" /> into one rendered <see cref="Timeline" />, so the whole rundown exports as a single seamless file.
/// </summary>
/// <seealso cref="IPlaylistScheduler" />
public partial class PlaylistScheduler : IPlaylistScheduler
{
    /// <summary>
    ///   Adds the scene-snapshot images of <paramref name="composition" /> to <paramref name="visuals" />. A snapshot without a reveal is shown over its visibility intervals; an inverted reveal either becomes a single wipe layer, which is returned, or is
    ///   rasterised into an image sequence across its transition window.
    /// </summary>
    private static async System.Threading.Tasks.Task<TimelineWipe?> RasterizeSnapshotWipeAsync(Composition composition, TimeSpan duration, TimeSpan clipBegin, ImmutableArray<VisualElement>.Builder visuals, RenderCanvas canvas, ISceneRasterizer rasterizer, string workingFolder, IExecutionStatus status)
    {
        // Only one wipe is returned, so only the first snapshot that qualifies becomes it, and later
        // ones are rasterised instead.
        TimelineWipe? wipe = null;

        foreach (var raster in composition.Root.FindVisuals(v => SceneTransitions.IsSceneSnapshot(v.Key)))
        {
            // Snapshots whose media is not a still image get no layer at all.
            if (!raster.Key.TryGetMediaDescriptor(out var descriptor) || descriptor is not MediaDescriptor.Image image)
                continue;

            var path = image.Path;

            // Only the first event carrying a reveal is used, and any later reveal on the same
            // snapshot is ignored.
            var revealEvent = GetEventsFor(composition, raster.Id).FirstOrDefault(e => e.Patch.Reveal is not null);

            if (revealEvent is null)
            {
                foreach (var interval in GetVisibilityIntervals(composition, raster, clipBegin, duration))
                    visuals.Add(new VisualElement
                    {
                        Source = new MediaSource.ImageFile(path),
                        Lifetime = interval,
                        Bounds = FullCanvas(canvas),
                        Opacity = GetOpacityProperty(composition, raster, clipBegin, duration, interval),
                        Layout = LayoutMode.Free
                    });

                continue;
            }

            var window = revealEvent.Patch.Reveal!;
            var transition = revealEvent.Transition;

            // This throws, stopping the whole export, rather than skipping the snapshot.
            if (!window.Invert || transition is null || transition.Duration <= TimeSpan.Zero)
                throw new NotSupportedException("A snapshot wipe must be an INVERTED reveal with a transition window (the old frame wipes away).");

            var direction = window.Shape switch
            {
                RevealShape.WipeRight => WipeDirection.Right,
                RevealShape.WipeLeft => WipeDirection.Left,
                RevealShape.WipeDown => WipeDirection.Down,
                RevealShape.WipeUp => WipeDirection.Up,
                _ => (WipeDirection?)null
            };

            // A linear directional wipe that starts at the output's start and fits in it is a single wipe layer, if no wipe is taken yet. Anything else rasterises the wipe across the transition window with the sequence renderer instead.
            if (wipe is null
                && direction is { } flat
                && transition.Easing == Easing.Linear
                && revealEvent.Position == clipBegin
                && transition.Duration <= duration)
            {
                // No layer is added for this snapshot, so the caller must draw it from the
                // returned wipe.
                wipe = new(path, flat, transition.Duration);
                continue;
            }

            var at = ClampToOutput(revealEvent.Position, clipBegin, duration);
            var end = ClampToOutput(revealEvent.Position + transition.Duration, clipBegin, duration);

            // A transition window that lies wholly outside the output or clamps to zero length
            // leaves the snapshot with no layer at all.
            if (end <= at)
                continue;

            // Holds the still frame until the wipe starts. Nothing follows the end, because the
            // inverted reveal has wiped it away.
            if (at > TimeSpan.Zero)
                visuals.Add(new VisualElement
                {
                    Source = new MediaSource.ImageFile(path),
                    Lifetime = new(TimeSpan.Zero, at),
                    Bounds = FullCanvas(canvas),
                    Layout = LayoutMode.Free
                });

            // Frames cover the whole unclamped transition, while the layer's lifetime is limited
            // to the clamped part inside the output.
            var sequence = await rasterizer.RasterizeSequence(CreateSnapshotWipeComposition(raster, revealEvent), canvas.Resolution, new TimeRange(revealEvent.Position, revealEvent.Position + transition.Duration), canvas.FrameRate, workingFolder, status);

            visuals.Add(new VisualElement
            {
                Source = new MediaSource.ImageSequence(sequence),
                Lifetime = new(at, end),
                Bounds = FullCanvas(canvas),
                Layout = LayoutMode.Free
            });
        }

        return wipe;
    }
}
