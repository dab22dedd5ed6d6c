/*
 * Immutable record of how a layer's picture appears for a stretch of time: either shown within
 * pixel bounds, optionally through a Viewport, or hidden. The constructor is private, so instances
 * come only from the ShownAt and Hidden factories, which leave Duration null when no duration is
 * passed.
 */
using System;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Media
{
    /// <summary>
    /// Captures the visual state at a given point in the layer.
    /// </summary>
    public class AudiovisualLayerState
    {
        private AudiovisualLayerState(TimeSpan? duration, ExtentI? bounds, Viewport viewport, bool isVideoHidden) {
            Duration = duration;
            Bounds = bounds;
            IsVideoHidden = isVideoHidden;
            Viewport = viewport;
        }

        public override string ToString() {
            // A null Duration prints as the literal word "duration".
            var duration = Duration?.ToString() ?? "duration";
            if (IsVideoHidden) {
                return $"[Hidden for {duration}]";
            }
            else if (!Bounds.HasValue) {
                return $"[Shown for {duration} view=({Viewport?.NormalizedBounds})";
            }
            return $"[Shown at ({Bounds}) for {duration} view=({Viewport?.NormalizedBounds})]";
        }

        /// <summary>
        /// Every ShownAt overload supplies bounds and leaves the video visible; the Hidden
        /// factories set neither bounds nor a viewport.
        /// </summary>
        public static AudiovisualLayerState ShownAt(ExtentI bounds, Viewport viewport, TimeSpan duration) => new AudiovisualLayerState(duration, bounds, viewport, false);
        public static AudiovisualLayerState ShownAt(ExtentI bounds, Viewport viewport = null) => new AudiovisualLayerState(null, bounds, viewport, false);
        public static AudiovisualLayerState ShownAt(ExtentI bounds, TimeSpan duration) => new AudiovisualLayerState(duration, bounds, null, false);
        public static AudiovisualLayerState Hidden(TimeSpan duration) => new AudiovisualLayerState(duration, null, null, true);
        public static AudiovisualLayerState Hidden() => new AudiovisualLayerState(null, null, null, true);

        public TimeSpan? Duration { get; }
        public ExtentI? Bounds { get; }
        public Viewport Viewport { get; }
        public bool IsVideoHidden { get; }
    }
}
