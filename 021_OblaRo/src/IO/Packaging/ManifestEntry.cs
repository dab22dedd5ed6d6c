namespace OblaRo.IO.Packaging;

/// <summary>
/// Base class for all package manifest entries.
/// </summary>
public abstract record ManifestEntry(Guid EntryId, ManifestEntryKind Kind) : IManifestEntry;
