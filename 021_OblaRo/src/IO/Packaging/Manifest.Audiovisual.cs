namespace OblaRo.IO.Packaging;

/// <summary>
/// Represents an audiovisual entry in the package manifest.
/// </summary>
public sealed record AudiovisualEntry(
    Guid EntryId,
    string Id,
    string Name)
    : ManifestEntry(EntryId, ManifestEntryKind.Audiovisual), IAudiovisualEntry
{
    /// <summary>
    /// Gets the stable kind name for this manifest entry.
    /// </summary>
    public new const string KindName = "audiovisual";
}
