using System;

namespace OblaRo.Models
{
    /// <summary>
    /// Describes custom options for parsing a media id.
    /// </summary>
    [Flags]
    public enum MediaIdParseOption
    {
        /// <summary>
        /// No special behaviors are used when parsing the string (default).
        /// </summary>
        None = 0,

        /// <summary>
        /// Removes problematic characters from the id string via a string cleanup operation.
        /// </summary>
        RemoveInvalidCharacters = 1 << 0,

        /// <summary>
        /// Removes any leading zeros.
        /// </summary>
        RemoveLeadingZeroes = 1 << 1,

        /// <summary>
        /// Replaces special characters with underscores (_).
        /// </summary>
        ReplaceSeparatorsWithUnderscores = 1 << 2,

        /// <summary>
        /// Converts the alphabetic characters to upper case.
        /// </summary>
        ConvertToUppercase = 1 << 3,

        /// <summary>
        /// Forces L1 media name parsing when called directly from an extension method.
        /// </summary>
        ForceL1Media = 1 << 8,

        /// <summary>
        /// Specifies common clean up options.
        /// </summary>
        Clean = 1 | 2,
    }
}
