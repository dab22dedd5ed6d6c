/*
 * Contract for tuning the time codes of a clip and a link. It covers clip start and stop and link
 * start; each has a nullable time, an untuned flag and a flag for whether it is being tuned. Mode
 * changes raise the async ModeChanging and ModeChanged events. TrySetMode reports through its bool
 * whether the mode was set.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels
{
    public interface ITuningViewModel : IViewModel, ICanUndo
    {
        event AsyncEventHandler<ValueChangeEventArgs<TuningMode>> ModeChanging;
        event AsyncEventHandler<ValueChangeEventArgs<TuningMode>> ModeChanged;
        event EventHandler TunePositionReset;

        void Refresh();
        void Reset();

        IClipRecord? Clip { get; set; }
        ILinkRecord? Link { get; set; }

        TimeSpan? ClipStartTime { get; set; }
        TimeSpan? ClipStopTime { get; set; }
        TimeSpan? ClipDuration { get; }
        bool IsClipStartUntuned { get; set; }
        bool IsClipStopUntuned { get; set; }

        TimeSpan? LinkStartTime { get; set; }
        bool IsLinkStartUntuned { get; set; }

        bool HasClip { get; }
        bool HasLink { get; }

        bool CanTuneLink { get; set; }
        bool CanTuneClip { get; set; }
        bool IsTuningClipStart { get; set; }
        bool IsTuningClipStop { get; set; }
        bool IsTuningLinkStart { get; set; }

        TuningMode Mode { get; set; }

        Task<bool> TrySetMode(TuningMode mode);
    }
}
