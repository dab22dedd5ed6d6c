namespace OblaRo.IO.Packaging;

/// <summary>
/// Manifest entry for a PDF document within the package.
/// </summary>
public sealed record PdfDocumentEntry(Guid EntryId, long SizeBytes, string RelativePath, string Id, string Name) : ManifestFileEntry(EntryId, ManifestEntryKind.PdfDocument, SizeBytes, RelativePath), IDocumentEntry {
    /// <summary>
    /// Const values compile into referencing assemblies, so changing this requires rebuilding them.
    /// </summary>
    public const string KindName = "pdfDocument";
}
