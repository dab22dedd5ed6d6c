using System;

namespace OblaRo.Models
{
    /// <summary>
    /// Indexes the record property to be used as a label for the record.
    /// </summary>
    [Flags]
    public enum MediaLabelField
    {
        /// <summary>
        /// No property is used as a label.
        /// </summary>
        None = 0,

        /// <summary>
        /// The <see cref="IMediaRecord.Barcode"/> property is used as a label.
        /// </summary>
        Barcode = 1 << 1,

        /// <summary>
        /// The <see cref="IMediaRecord.Name"/> property is used as a label.
        /// </summary>
        Name = 1 << 2,

        /// <summary>
        /// The <see cref="IMediaRecord.DisplayOrder"/> property is used as a label.
        /// </summary>
        DisplayOrder = 1 << 3,

        /// <summary>
        /// The <see cref="IMediaRecord.Exhibit"/> property is used as a label.
        /// </summary>
        Exhibit = 1 << 4,

        /// <summary>
        /// The <see cref="IMediaRecordWithFile.Filename"/> property is used as a label.
        /// </summary>
        Filename = 1 << 5,

        /// <summary>
        /// The <see cref="IMediaRecord.BatesNumber"/> property is used as a label.
        /// </summary>
        BatesNumber = 1 << 6,
    }
}
