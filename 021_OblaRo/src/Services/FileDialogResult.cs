using System;
using System.Collections.Generic;

namespace OblaRo.Services
{
    /// <summary>
    /// Carries the results of a file dialog operation: whether the user made a selection and the chosen paths.
    /// </summary>
    public readonly struct FileDialogResult
    {
        /// <summary>
        /// Gets a value indicating whether the user confirmed the dialog (<c>true</c>) or cancelled it (<c>false</c>).
        /// </summary>
        public bool Result { get; }

        /// <summary>
        /// Gets the collection of selected or chosen file system paths.
        /// </summary>
        public IReadOnlyList<string> Paths { get; }

        /// <summary>
        /// Initializes a new instance of <see cref="FileDialogResult"/> with the specified result flag and no paths.
        /// </summary>
        /// <param name="result">
        /// <c>true</c> if the user confirmed the dialog; <c>false</c> if the user cancelled.
        /// </param>
        public FileDialogResult(bool result)
            : this(result, Array.Empty<string>())
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="FileDialogResult"/> with the specified result flag and path collection.
        /// </summary>
        /// <param name="result">
        /// <c>true</c> if the user confirmed the dialog; <c>false</c> if the user cancelled.
        /// </param>
        /// <param name="paths">
        /// The collection of file system paths chosen by the user.
        /// </param>
        public FileDialogResult(bool result, IEnumerable<string> paths)
        {
            Result = result;
            // A list or array that already implements IReadOnlyList is stored as the same
            // instance, so later changes made through the caller's reference show through Paths;
            // any other sequence is enumerated once into a new list. Null paths throws
            // ArgumentNullException from the List constructor.
            Paths = paths is IReadOnlyList<string> readOnlyList ? readOnlyList : new List<string>(paths);
        }
    }
}
