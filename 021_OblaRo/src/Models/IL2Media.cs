using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Settings;
using System;
using static System.Collections.Specialized.BitVector32;

namespace OblaRo.Models
{
    /// <summary>
    /// While the interface does not require the member in question, implementations
    /// will implement <c>GetChildType()</c> to return <c>typeof(IL3Media)</c>.
    /// </summary>
    public interface IL2Media : IParentMediaRecord, IChildMediaRecord
    {
        int L1Id { get; set; }

        string? BatesNumber { get; set; }

        string? Filename { get; set; }

        string? RelativePath { get; set; }

        L2Flags Flags { get; set; }

        /// <summary>
        /// The wait is exposed both as a TimeSpan and as a number of seconds.
        /// </summary>
        TimeSpan WaitTime { get; set; }

        double WaitSeconds { get; set; }

        /// <summary>
        /// Narrows Parent to IL1Media; as IChildRecord.ParentPrimaryKey notes, an L2's parent key
        /// can represent an L1.
        /// </summary>
        new IL1Media? Parent { get; set; }
    }
}
