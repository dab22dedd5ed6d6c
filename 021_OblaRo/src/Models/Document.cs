using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// A document file (PDF or image) registered in the case; its children are its pages.
/// </summary>
public class Document : L1MediaWithFile<Document, DocumentAttributes, Page>, IDocumentRecord
{
    public Document(IDataContext dataContext)
        : base(MediaType.Document, dataContext)
    {
    }

    /// <summary>
    /// True when the pages share the document's one file.
    /// </summary>
    public bool IsMultiPageFile => IsFileShared;

    /// <summary>
    /// True when the file is a PDF.
    /// </summary>
    public bool IsPdf => string.Equals(System.IO.Path.GetExtension(Filename), ".pdf", StringComparison.OrdinalIgnoreCase);
}
