/*
 * Declares four immutable manifest entry records for a media script and three settings files. Each
 * fixes its ManifestEntryKind in the base constructor and exposes a KindName constant that
 * ManifestEntryResolver registers as its JSON discriminator value.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace OblaRo.IO.Packaging;

/// <summary>
/// Unlike the three settings records, this one carries an extra Id and Name alongside the shared
/// file fields.
/// </summary>
public sealed record MediaScriptEntry(Guid EntryId, long SizeBytes, string RelativePath, string Id, string Name) : ManifestFileEntry(EntryId, ManifestEntryKind.MediaScript, SizeBytes, RelativePath)
{
	public const string KindName = "mediaScript";
}

public sealed record CaseHighlighterEntry(Guid EntryId, long SizeBytes, string RelativePath) : ManifestFileEntry(EntryId, ManifestEntryKind.CaseHighlighters, SizeBytes, RelativePath)
{
	public const string KindName = "caseHighlighter";
}

public sealed record CaseSettingsEntry(Guid EntryId, long SizeBytes, string RelativePath) : ManifestFileEntry(EntryId, ManifestEntryKind.CaseSettings, SizeBytes, RelativePath)
{
	public const string KindName = "caseSettings";
}

public sealed record AppSettingsEntry(Guid EntryId, long SizeBytes, string RelativePath) : ManifestFileEntry(EntryId, ManifestEntryKind.AppSettings, SizeBytes, RelativePath)
{
	public const string KindName = "appSettings";
}
