using System;

namespace OblaRo.IO.Packaging;

/// <summary>Represents a notebook in an OblaRo Ijp package manifest.</summary>
/// <param name="EntryId">The asset's globally-unique ID.</param>
/// <param name="SizeBytes">The asset's size, in bytes.</param>
/// <param name="RelativePath">The path to the asset within its package archive.</param>
public sealed record NotebookEntry(Guid EntryId, long SizeBytes, string RelativePath)
	: ManifestFileEntry(EntryId, ManifestEntryKind.Notebook, SizeBytes, RelativePath) {
	/// <summary>A string value describing this entry's type within a manifest.</summary>
	public const string KindName = "notebook";
}
