namespace OblaRo.IO.Packaging;

/// <summary>
/// Manifest entry for a PDF page within the package.
/// </summary>
public sealed record PdfPageEntry(Guid EntryId, Guid DocumentEntryId, string Name, string BatesNumber, int BarcodeId, int PageNumber, int DisplayOrder) : ManifestEntry(EntryId, ManifestEntryKind.PdfPage), IPageEntry {
    /// <summary>
    /// Names the PdfPage kind; referencing assemblies compile in this const value.
    /// </summary>
    public const string KindName = "pdfPage";
}
