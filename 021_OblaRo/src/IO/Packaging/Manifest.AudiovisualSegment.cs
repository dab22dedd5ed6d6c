namespace OblaRo.IO.Packaging;

/// <summary>
/// Represents an audiovisual segment entry in the package manifest.
/// </summary>
public sealed record AudiovisualSegmentEntry(
    Guid EntryId,
    long SizeBytes,
    string RelativePath,
    Guid AudiovisualEntryId,
    string Name,
    int BarcodeId,
    int DisplayOrder,
    double StartSeconds,
    double StopSeconds,
    float RotationDegrees)
    : ManifestFileEntry(EntryId, ManifestEntryKind.AudiovisualSegment, SizeBytes, RelativePath), ISegmentEntry
{
    /// <summary>
    /// Gets the stable kind name for this manifest entry.
    /// </summary>
    public new const string KindName = "audiovisualSegment";
}
