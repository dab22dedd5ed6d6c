/*
 * Range record tied to an L2 and L3, bounded by begin and end times and by first and last
 * page-lines, and copyable into a new Limit.
 */
using OblaRo.Collections;
using System;

namespace OblaRo.Models
{
    public interface ILimit : IRecord, ICopyable<Limit>
    {
        /// <summary>
        /// The begin and end setters take a nullable isTuned argument, so a call may pass a time
        /// without any tuned value.
        /// </summary>
        void SetBeginTime(TimeSpan beginTime, bool? isTuned = null);

        void SetEndTime(TimeSpan endTime, bool? isTuned = null);

        int L2Id { get; set; }

        int L3Id { get; set; }

        int FirstPgLn { get; set; }

        int LastPgLn { get; set; }

        PageLine FirstPageLine { get; set; }

        PageLine LastPageLine { get; set; }

        PageLineRange PageLineRange { get; set; }

        int HighlighterId { get; set; }

        int SegmentBarcodeId { get; set; }

        double MaxLineTime { get; set; }

        bool IsStartTuned { get; set; }

        bool IsStopTuned { get; set; }

        /// <summary>
        /// Read-only, so whether page lines are present comes from the implementation and cannot be
        /// assigned.
        /// </summary>
        bool HasPageLines { get; }
    }
}
