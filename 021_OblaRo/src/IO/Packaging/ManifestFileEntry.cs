namespace OblaRo.IO.Packaging;

/// <summary>
/// Base for manifest entries that correspond to a file in the package payload.
/// </summary>
public abstract record ManifestFileEntry(Guid EntryId, ManifestEntryKind Kind, long SizeBytes, string RelativePath) : ManifestEntry(EntryId, Kind);
