using System;

namespace OblaRo.Models
{
    /// <summary>
    /// Describes flags state for a record.
    /// </summary>
    [Flags]
    public enum L1Flags
    {
        /// <summary>
        /// The L1 record is hidden
        /// </summary>
        IsHidden = 1,

        /// <summary>
        /// The L1 record is a file-less record sharing a file with another record.
        /// </summary>
        IsFileShared = 1 << 3,
    }

    /// <summary>
    /// Limit state bits that can be combined; there is no zero member, so 0 means neither bit is
    /// set.
    /// </summary>
    [Flags]
    public enum LimitFlags
    {
        /// <summary>
        /// Start time stamp has not yet been computed.
        /// </summary>
        StartTuned = 1 << 0,

        /// <summary>
        /// End time stamp has not yet been computed.
        /// </summary>
        StopTuned = 1 << 1,
    }
}
