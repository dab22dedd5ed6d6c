/*
 * Contract for a timeline over a waveform. It holds a position within a total range, a zoomable
 * view range, an active range, and an optional tuning range that can constrain the position.
 * Scrubbing is bracketed by BeginScrub and EndScrub. SyncFromClocks takes a clock snapshot, and
 * changes to the position and the view range are raised as value-change events.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Graphics.Composition;

namespace OblaRo.ViewModels
{
    public interface ITimelineViewModel : IViewModel, ICanUndo
    {
        void BeginScrub();
        void EndScrub();

        void ZoomOut();

        void ZoomIn();

        void ZoomFull();

        void RecenterViewRange(TimeSpan centerPosition, float scaleFactor = 1);

        /// <summary>
        /// centerPosition may be omitted or null, and the scaling factor is required.
        /// </summary>
        void ScaleViewRange(float factor, TimeSpan? centerPosition = default);

        void SetWaveform(string waveformSourcePath, TimeRange initialViewRange);
        void SetWaveform(string waveformSourcePath);

        void SyncFromClocks(ClockSnapshot clocks);

        event EventHandler<ValueChangeEventArgs<TimeSpan>> PositionChanged;
        event EventHandler<ValueChangeEventArgs<TimeRange>> ViewRangeChanged;

        /// <summary>
        /// Callers supply a function that maps a seed to the view range to use.
        /// </summary>
        Func<TimelineViewSeed, TimeRange> ViewRangeSeed { get; set; }

        IRenderLoopHost? PlaybackHost { get; set; }
        ITimeline Timeline { get; set; }

        TimeSpan Position { get; set; }
        TimeRange ActiveRange { get; set; }
        TimeRange ViewRange { get; set; }
        TimeRange? TuningRange { get; set; }
        bool IsPositionConstrainedToTuningRange { get; set; }
        TimeRange TotalRange { get; }

        TimeSpan TimeElapsed { get; }
        TimeSpan TimeRemaining { get; }
        float PercentComplete { get; }

        string WaveformSourcePath { get; }

        bool RepositionToCenter { get; set; }
    }
}
