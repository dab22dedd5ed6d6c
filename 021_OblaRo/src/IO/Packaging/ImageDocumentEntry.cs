namespace OblaRo.IO.Packaging;

/// <summary>
/// Manifest entry for an image document within the package.
/// </summary>
public sealed record ImageDocumentEntry(Guid EntryId, string Id, string Name) : ManifestEntry(EntryId, ManifestEntryKind.ImageDocument), IDocumentEntry {
    /// <summary>
    /// Unlike PdfDocumentEntry, this entry carries no size or relative path.
    /// </summary>
    public const string KindName = "imageDocument";
}
