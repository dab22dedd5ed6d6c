using System;

namespace OblaRo.Models
{
    /// <summary>
    /// Describes flags for a notebook.
    /// </summary>
    [Flags]
    public enum NotebookFlags
    {
        /// <summary>
        /// No notebook flags.
        /// </summary>
        None = 0,

        /// <summary>
        /// The notebook is for media content, usually images/documents.
        /// </summary>
        IsMedia = 1,

        /// <summary>
        /// The notebook target is the only one to index/extract content from and display.
        /// </summary>
        IsTargetNotebook = 1 << 1,

        /// <summary>
        /// The notebook is a general purpose, user-organizable.
        /// </summary>
        IsNative = 1 << 2,

        /// <summary>
        /// The notebook is a dynamically generated via an underlying query.
        /// </summary>
        IsSmart = 1 << 3,
    }
}
