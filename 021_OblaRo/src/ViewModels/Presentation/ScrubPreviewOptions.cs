using System;
using OblaRo.Graphics.Media;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Per-call options that shape a single scrub-preview frame, mirroring the knobs
    /// <see cref="RenderRequest"/> uses for the pinned playback preview. Options flow with each
    /// <see cref="ScrubPreviewQueue.Seek"/> call so the queue itself stays configuration-free.
    /// </summary>
    public sealed class ScrubPreviewOptions
    {
        /// <summary>
        /// Height of the rendered scrub-preview frame, in pixels (default 180). Width is derived
        /// from the media's displayed aspect when <see cref="ResizeTarget.OriginalHeight"/> is in
        /// effect; see <see cref="NormalizedVideoFrameExtractor"/>.
        /// </summary>
        public int OutputHeight { get; init; } = 180;

        /// <summary>
        /// Idle-timeout window derived from <see cref="PresentationSettings"/>. If no
        /// <see cref="ScrubPreviewQueue.Seek"/> arrives within this span after the last in-flight
        /// request, the queue releases its media graph and disposes the cached source.
        /// </summary>
        public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Trailing-edge debounce window from <see cref="PresentationSettings"/>. Seeks that
        /// arrive within this gap overwrite the pending target instead of issuing a separate
        /// extraction, so the queue's worker drains at most one extraction per settled position.
        /// </summary>
        public TimeSpan SeekInterval { get; init; } = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Playback-extracted frame lifetime window from <see cref="PresentationSettings"/>.
        /// After the idle timeout elapses, the queue keeps the media graph attached for this
        /// window; if a fresh <see cref="ScrubPreviewQueue.Seek"/> arrives within it, the
        /// surviving graph keeps serving scrub frames without rebuild cost. After the window
        /// elapses with no further activity the queue releases the graph and disposes the
        /// cached source.
        /// </summary>
        public TimeSpan RestDelay { get; init; } = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Watchdog for the idle-release Pause on a wedged media graph. The queue arms a timer
        /// when the idle branch calls Pause; if the pause-completed signal doesn't arrive within
        /// this window, the queue disposes the graph anyway and recycles the worker. Distinct
        /// from the render-cancel watchdog, which covers cancelled extraction loops rather than
        /// wedged Pause calls.
        /// </summary>
        public TimeSpan ReleaseTimeout { get; init; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Seek target frame-residency policy to forward to the media graph on every
        /// <see cref="MediaGraph.SeekTimeAsync"/> / <see cref="MediaGraph.StepToFrameAsync"/>
        /// call from the queue. <see cref="SeekPrecision.ClosestKeyframe"/> surfaces the
        /// nearest preceding reference frame (necessarily an I-frame);
        /// <see cref="SeekPrecision.ClosestAvailable"/> surfaces whichever already-decoded
        /// frame lies closest to the requested time, in either direction.
        /// </summary>
        public SeekPrecision SeekPrecision { get; init; }

        /// <summary>
        /// When <c>true</c>, after each scrub seek resolves the queue refines the preview to the
        /// frame at exactly the seek target rather than the residency frame chosen by
        /// <see cref="SeekPrecision"/>. Default <c>false</c> keeps the residency-frame behavior intact.
        /// </summary>
        public bool RefineToExact { get; init; }
    }
}
