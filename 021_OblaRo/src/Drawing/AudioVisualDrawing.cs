namespace OblaRo.Drawing
{
    using Animation;
    using Annotations;
    using OblaRo.Media;
    using OblaRo.ViewModels;
    using Extensions;
    using Logging;
    using Models;
    using System;

    /// <summary>
    /// Provides a drawing for presenting an audiovisual brush/media.
    /// </summary>
    public class AudiovisualDrawing : MediaDrawing, ITimelineSource, IHasTimeline
    {
        /// <summary>
        /// Holds the EndCueRange subscription for the current fill's media. It is disposed on every
        /// fill change and on unbind, so media from an earlier brush cannot hide this drawing.
        /// </summary>
        private IDisposable? _endSubscription;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudiovisualDrawing"/> class.
        /// </summary>
        /// <param name="record">The record set.</param>
        public AudiovisualDrawing(MediaRecordSet record) : base(record)
        {
            CanUserZoom = true;
            CanUserCrop = false;
            DisplayName = "Video";
        }       

        /// <summary>
        /// Creates a new <see cref="AudiovisualDrawing"/> using the record as the media bitmap source.
        /// </summary>
        /// <returns>A new <see cref="AudiovisualDrawing"/>.</returns>
        public override CanvasDrawing CloneEmpty()
        {
            // The clone shares the same RecordSet and starts without this drawing's fill or
            // subscription.
            return new AudiovisualDrawing(RecordSet);
        }

        /// <summary>
        /// Sets the fill.
        /// </summary>
        /// <param name="brush">The brush to set.</param>
        public void SetFill(MediaBrush brush)
        {
            Style.Fill = brush;
            MediaBrush = brush;
        }

        /// <summary>
        /// Determines whether an <see cref="Annotation"/> can be added to the drawing.
        /// </summary>
        /// <param name="annotation">The <see cref="Annotation"/>.</param>
        /// <returns>True if the drawing can have annotations, false otherwise.</returns>
        public override bool CanHaveAnnotation(Annotation annotation)
        {
            // Callout and highlight annotations are always refused. Every other type follows
            // CanHaveChildAnnotations.
            return annotation switch
            {
                CalloutAnnotation _ => false,
                HighlightAnnotation => false,
                _ => base.CanHaveAnnotation(annotation)
            };
        }

        /// <summary>
        /// Perform tasks involved with unbinding the specified <see cref="Canvas"/> from giving context.
        /// </summary>
        /// <param name="canvas">The <see cref="Canvas"/> to unbind.</param>
        protected override void UnbindCanvas(Canvas canvas)
        {
            base.UnbindCanvas(canvas);
            // Dropping the end-cue subscription before pausing stops a late end cue from hiding a
            // drawing that no longer has a canvas. The pause is not awaited, and its failures go
            // to HandleFaulted under the Drawing log aspect.
            _endSubscription?.Dispose();
            Timeline?.Pause().HandleFaulted(LogAspect.Drawing);
        }

        /// <summary>
        /// Handles the control being filled differently.
        /// </summary>
        /// <param name="brush">The new brush.</param>
        protected override void OnFillChanged(ChangeEventArgs<Brush?> brush)
        {
            base.OnFillChanged(brush);
            // Disposed before any new subscription. When the new fill is not an audiovisual
            // MediaBrush over a segment record, no end-cue handler remains.
            _endSubscription?.Dispose();
            if (brush.Value is MediaBrush mediaBrush)
            {
                if (mediaBrush.Media is IAudiovisualMedia av)
                {
                    // Only segment records hide the drawing when playback ends. A record of any
                    // other kind never subscribes.
                    if (RecordSet.MediaSourceRecord is AudiovisualSegment)
                    {
                        _endSubscription = av.WeakSubscribe<ITimeline>("EndCueRange", Av_EndCueRange);
                    }
                }
            }
        }

        private void Av_EndCueRange(object? sender, EventArgs e)
        {
            // Both a view-model canvas context and the app setting are required. Under any other
            // context, or with the setting off, the drawing stays visible.
            if (CanvasContext is ICanvasViewModelContext canvas && 
                canvas.AppSettings.Audiovisuals.BlankScreenWhenPresentedDesignationCompletes)
            {
                IsVisible = false;
            }
        }

        /// <summary>
        /// Gets the <see cref="IAudiovisualMedia"/> associated with the drawing.
        /// </summary>
        public new IAudiovisualMedia? Media
        {
            get
            {
                var media = base.Media;
                if (media != null)
                {
                    // Throws when the base media is set but is not IAudiovisualMedia. A null media
                    // passes through as null.
                    Guard.IsOfType<IAudiovisualMedia>(media, nameof(media));
                }
                return (IAudiovisualMedia?)media;
            }
        }

        /// <summary>
        /// Gets the timeline for the drawing, if available; otherwise, <see cref="Animation.Timeline.Empty"/>.
        /// </summary>
        public ITimeline Timeline => this.GetFill() is MediaBrush { Media: IAudiovisualMedia av } ? av : Animation.Timeline.Empty;
    }
}
