using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Threading;

namespace OblaRo.Media
{
    /// <summary>
    /// Represents a .docx document.
    /// </summary>
    public interface IWordDocument : IFile, IReferenceCounter
    {
        /// <summary>
        /// Gets the sections in the document (i.e., the first-level elements of the document), excluding the trailing section head.
        /// </summary>
        /// <returns>Returns <c>null</c> if the document doesn't exist, can't be opened, or if execution is canceled.</returns>
        IReadOnlyArray<IWordDocumentSection> GetSections(IExecutionStatus status);

        /// <summary>
        /// Gets the tables in the document.
        /// </summary>
        IReadOnlyArray<IWordDocumentTable> GetTables(IExecutionStatus status);

        /// <summary>
        /// Gets the paragraphs in the document.
        /// </summary>
        IReadOnlyArray<IWordDocumentParagraph> GetParagraphs(IExecutionStatus status);

        /// <summary>
        /// Gets the text of the document as a single string. Is more efficient than
        /// concatenating the <see cref="IWordDocumentParagraph.InnerText"/> of the sections.
        /// </summary>
        string GetText(IExecutionStatus status);
    }
}
