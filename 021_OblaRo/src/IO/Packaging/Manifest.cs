using OblaRo.Collections;

namespace OblaRo.IO.Packaging;

public interface IManifestEntry
{
    Guid EntryId { get; }
}

public interface IPageEntry
    : IManifestEntry
{
    Guid DocumentEntryId { get; }
}

/// <summary>
/// Every member has an explicit number, so reordering the members does not change stored values.
/// </summary>
public enum ManifestEntryKind
{
    PdfDocument = 0,
    PdfPage = 1,
    ImageDocument = 2,
    ImagePage = 3,
    Treatment = 4,
    Audiovisual = 5,
    AudiovisualSegment = 6,
    MediaScript = 7,
    DesignationList = 8,
    Notebook = 9,
    AppSettings = 10,
    CaseSettings = 11,
    CaseHighlighters = 12,
}

/// <summary>
/// The table of contents of a package, saved in it as _manifest.json.
/// </summary>
public class Manifest
{
    public ManifestCreatorInfo? Creator { get; set; }

    public List<ManifestEntry> Entries { get; set; } = [];
}
