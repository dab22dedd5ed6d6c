using System;

namespace OblaRo.IO.Packaging;

/// <summary>Represents a designation list in an OblaRo Ijp package manifest.</summary>
/// <param name="EntryId">The asset's globally-unique ID.</param>
/// <param name="SizeBytes">The asset's size, in bytes.</param>
/// <param name="RelativePath">The path to the asset within its package archive.</param>
/// <param name="Id">The designation list's unique ID value.</param>
/// <param name="Name">The designation list's name.</param>
public sealed record DesignationListEntry(Guid EntryId, long SizeBytes, string RelativePath, string Id, string Name)
	: ManifestFileEntry(EntryId, ManifestEntryKind.DesignationList, SizeBytes, RelativePath) {
	/// <summary>A string value describing this entry's type within a manifest.</summary>
	public const string KindName = "designationList";
}
