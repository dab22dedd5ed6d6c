/*
 * Base for animations driven by a timeline. It subscribes to the timeline's position and
 * end-of-cue-range events and passes each first to an overridable hook, then to a public event.
 * Replacing Timeline unsubscribes the old timeline and subscribes the new one, and a non-empty new
 * timeline reports its current position at once. Both binding methods skip empty timelines.
 */
using System;
using OblaRo.Collections;

namespace OblaRo.Drawing.Animation
{
    public abstract class Animation : ObservableObject, IAnimation, ITimelineTarget, IHasTimeline
    {
        private ITimeline _timeline = new Timeline();

        protected Animation()
        {
            // Subscribed here, not through BindTimeline: that is virtual and skips the default,
            // still empty timeline.
            _timeline.PositionChanged += Timeline_PositionChanged;
            _timeline.EndCueRange += Timeline_EndCueRange;
        }
        
        public event EventHandler<ValueChangeEventArgs<TimeSpan>> TimelinePositionChanged;
        public event EventHandler Ended;

        public ITimeline Timeline
        {
            get { return _timeline; }
            set
            {
                // The old timeline is captured before the field changes, so its handlers can still
                // be removed from it.
                var o = _timeline;
                // When SetProperty reports no change, nothing is unbound, rebound or announced.
                if (!Notifier.SetProperty(ref _timeline, value))
                {
                    return;
                }

                if (o != null)
                {
                    UnbindTimeline(o);
                }

                if (value != null)
                {
                    BindTimeline(value);
                }

                OnPropertyChanged(nameof(Timeline));
            }
        }

        protected virtual void BindTimeline(ITimeline timeline)
        {
            if (timeline.IsEmpty)
            {
                return;
            }

            timeline.PositionChanged += Timeline_PositionChanged;
            timeline.EndCueRange += Timeline_EndCueRange;
            // The hook and the event fire right away with the new timeline's position, so the
            // animation matches it without waiting for the next position change.
            OnPositionChanged(timeline.Position);
            TimelinePositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(timeline.Position, TimeSpan.Zero, false));
        }

        protected virtual void UnbindTimeline(ITimeline timeline)
        {
            if (timeline.IsEmpty)
            {
                return;
            }

            timeline.PositionChanged -= Timeline_PositionChanged;
            timeline.EndCueRange -= Timeline_EndCueRange;
        }

        protected virtual void OnPositionChanged(TimeSpan position)
        {
        }

        protected virtual void OnEnded()
        {
        }

        private void Timeline_PositionChanged(object sender, ValueChangeEventArgs<TimeSpan> e)
        {
            // The hook runs before the public event, so a subclass has updated its state before
            // listeners are told.
            OnPositionChanged(e.Value);
            TimelinePositionChanged?.Invoke(this, e);
        }
        private void Timeline_EndCueRange(object sender, EventArgs e)
        {
            OnEnded();
            Ended?.Invoke(this, e);
        }
    }
}
