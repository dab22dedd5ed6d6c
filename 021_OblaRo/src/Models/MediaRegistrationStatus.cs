using System;

namespace OblaRo.Models
{
    /// <summary>
    /// Describes the media registration status of a particular (media) record.
    /// </summary>
    [Flags]
    public enum MediaRegistrationStatus
    {
        /// <summary>
        /// No current status.
        /// </summary>
        NoStatus = 0,

        /// <summary>
        /// The record has passed registration and can be added to the case.
        /// </summary>
        Ok = 1 << 0,

        /// <summary>
        /// Designation decoding is in progress.
        /// </summary>
        Waiting = 1 << 1,

        /// <summary>
        /// Image decoding is in progress.
        /// </summary>
        Processing = 1 << 2,

        /// <summary>
        /// The record has failed due to file issues.  The exception object is not null.
        /// </summary>
        FileInvalid = 1 << 8,

        /// <summary>
        /// The file is missing at the designated path.
        /// </summary>
        FileMissing = 1 << 9,

        /// <summary>
        /// The file has failed to decode due to a file format.
        /// </summary>
        FileFormatNotSupported = 1 << 10,

        /// <summary>
        /// The file has failed to decode due to an encryption.
        /// </summary>
        FileEncryptionNotSupported = 1 << 11,

        /// <summary>
        /// The record has failed designation parsing.  The exception object is not null.
        /// </summary>
        IdInvalid = 1 << 15,

        /// <summary>
        /// The record has a designation conflict with another record in the new set of records.
        /// </summary>
        IdConflictWithNew = 1 << 14,

        /// <summary>
        /// The record id has failed registration due to a id conflict with the existing collection.  This condition can be overridden.
        /// </summary>
        IdConflictWithExisting = 1 << 16,

        /// <summary>
        /// The record bates number conflicts with another record in the same document set.
        /// </summary>
        BatesConflict = 1 << 22,

        /// <summary>
        /// The record bates number is invalid.
        /// </summary>
        BatesInvalid = 1 << 13,

        /// <summary>
        /// The status bits mask.
        /// </summary>
        StatusMask = 0xFF,

        /// <summary>
        /// The record is a fatal error mask.
        /// </summary>
        FatalErrorMask = 0xFF00,

        /// <summary>
        /// The record is a file fatal error mask.
        /// </summary>
        FatalFileErrorMask = FileInvalid | FileMissing | FileFormatNotSupported | FileEncryptionNotSupported,

        /// <summary>
        /// The record id is a fatal error mask.
        /// </summary>
        FatalIdErrorMask = IdInvalid | IdConflictWithNew,

        /// <summary>
        /// The record has a warning mask.
        /// </summary>
        WarningMask = 0x00FF0000,
    }
}
