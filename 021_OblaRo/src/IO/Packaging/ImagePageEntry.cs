using System;

namespace OblaRo.IO.Packaging;

/// <summary>Represents an image entry in an OblaRo Ijp package manifest.</summary>
/// <param name="EntryId">The asset's globally-unique ID.</param>
/// <param name="SizeBytes">The asset's size, in bytes.</param>
/// <param name="RelativePath">The path to the asset within its package archive.</param>
/// <param name="DocumentEntryId">The parent document's <c>EntryId</c>.</param>
/// <param name="Name">The original asset's name.</param>
/// <param name="BatesNumber">The page's Bates stamp.</param>
/// <param name="BarcodeId">The barcode identifier.</param>
/// <param name="DisplayOrder">The sorting order within its document.</param>
public sealed record ImagePageEntry(Guid EntryId, long SizeBytes, string RelativePath,
	Guid DocumentEntryId, string Name, string BatesNumber, int BarcodeId, int DisplayOrder)
	: ManifestFileEntry(EntryId, ManifestEntryKind.ImagePage, SizeBytes, RelativePath),
	IPageEntry {
	/// <summary>A string value describing this entry's type within a manifest.</summary>
	public const string KindName = "imagePage";
}
