/*
 * Exception for a failed export that carries the IFile involved, when one is known, so callers can
 * report which file failed.
 */
using System;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// An <see cref="Exception"/> encountered while exporting an <see cref="IFile"/>.
    /// </summary>
    public class ExportException : Exception
    {
        public ExportException(string message, IFile file) : base(message) {
            File = file;
        }
        public ExportException(string message, IFile file, Exception innerException) : base(message, innerException) {
            File = file;
        }
        /// <summary>
        /// File stays null with this constructor and the next.
        /// </summary>
        public ExportException(string message, Exception innerException) : base(message, innerException) {
        }
        public ExportException(string message) : base(message) {
        }
        /// <summary>
        /// innerException must be non-null, since its Message becomes this exception's message.
        /// </summary>
        public ExportException(IFile file, Exception innerException) : base(innerException.Message, innerException) {
            File = file;
        }

        /// <summary>
        /// A null File leaves nothing after the tab.
        /// </summary>
        public virtual string Summary => $"{Message}\t{File}";
        public IFile File { get; }
    }
}
