using OblaRo.Extensions;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// Decides what saving a tuned clip or link does as the playhead arrives, given the
    /// tuning mode, the saved position and the current designation.
    /// </summary>
    internal static class TuneSaveDecision
    {
        /// <summary>
        /// How far the playhead may be from the saved position and still count as unmoved.
        /// </summary>
        public const int UnmovedToleranceMilliseconds = 20;

        /// <summary>
        /// Returns <see cref="TuneSaveAction.None"/> when tuning isn't allowed, nothing was saved yet,
        /// the playhead hasn't moved, or an untuned link's playhead sits on a padded designation edge.
        /// </summary>
        public static TuneSaveAction Decide(
            TuningMode mode,
            bool canTuneClip,
            bool canTuneLink,
            System.TimeSpan? saved,
            System.TimeSpan playhead,
            bool isLinkUntuned,
            TimeRange designationRange,
            System.TimeSpan linkPadding,
            bool suppressConfirmation)
        {
            // Clip tuning is required in both modes; link mode also needs link tuning.
            if (!canTuneClip || (mode == TuningMode.Link && !canTuneLink)) return TuneSaveAction.None;
            if (!saved.HasValue) return TuneSaveAction.None;
            // A playhead within 20 ms of the saved position, either side, counts as unmoved, so
            // small seek jitter triggers no save.
            if (saved.Value.IsEquivalent(playhead, Tolerance.Offset(UnmovedToleranceMilliseconds))) return TuneSaveAction.None;
            if (mode == TuningMode.Link && isLinkUntuned && !designationRange.IsEmpty && !designationRange.Contains(saved.Value))
            {
                // Exact equality is intended: the playhead sits on the padded edge only when it
                // was placed there by snapping to the designation, not by user movement.
                var snap = playhead == designationRange.Begin + linkPadding || playhead == designationRange.End - linkPadding;
                if (snap) return TuneSaveAction.None;
            }
            // Callers that suppress confirmation get a direct save; otherwise the user is asked
            // first.
            return suppressConfirmation ? TuneSaveAction.Save : TuneSaveAction.ConfirmThenSave;
        }
    }
}
