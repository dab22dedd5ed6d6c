using System;

namespace OblaRo.IO.Packaging;

/// <summary>Represents a treatment in an OblaRo IJP package manifest.</summary>
/// <param name="EntryId">The asset's globally-unique ID.</param>
/// <param name="SizeBytes">The asset's size, in bytes.</param>
/// <param name="RelativePath">The path to the asset within its package archive.</param>
public sealed record TreatmentEntry(Guid EntryId, long SizeBytes, string RelativePath)
	: ManifestFileEntry(EntryId, ManifestEntryKind.Treatment, SizeBytes, RelativePath) {
	/// <summary>A string value describing this entry's type within a manifest.</summary>
	public const string KindName = "treatment";
}
