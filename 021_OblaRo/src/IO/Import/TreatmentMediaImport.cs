/*
 * Imports saved annotation DTOs as child records of existing media records. DTOs whose own media
 * ID is already among the imported keys are skipped. Each remaining DTO's parent is resolved
 * through FindParent, which caches parents in a list. An equivalent child already on that parent
 * is reused; otherwise a new child record is created. A second pass inserts the new records and
 * their limits and updates the parents. It then rewrites shared IDs as database IDs, saves each
 * DTO as XML beside its record and commits. The mediaKeys list collects
 * source-media-ID-to-database-ID pairs throughout and ends up as ImportedMediaKeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Application;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Dto;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using TreatmentDto = OblaRo.Dto.Drawing.TreatmentDto;

namespace OblaRo.IO.Import;

public class TreatmentMediaImport : MediaImportBase<TreatmentDto>
{
	/// <summary>
	/// The sources reach the base already sorted by parsed media ID through the static GetSources
	/// overload.
	/// </summary>
	public TreatmentMediaImport(IReadOnlyArray<TreatmentDto> sources, IFileImport file)
		: base(GetSources(sources), file)
	{
		DisplayName = "Saved annotations";
	}

	/// <summary>
	/// With no prior keys, no DTO is skipped as already imported, and parents can only be found by
	/// the database search in FindParent.
	/// </summary>
	public sealed override Task Import(IExecutionStatus status) => Import(
		ReadOnlyArray<MediaDatabaseKey>.Empty, status);

	/// <summary>
	/// The keys passed in serve two purposes: they decide which DTOs to skip, and they locate
	/// parents imported earlier.
	/// </summary>
	public async Task Import(
		IReadOnlyArray<MediaDatabaseKey> importedMediaIds, IExecutionStatus status)
	{
		// The list is mutable because it grows with pairs for both reused and newly inserted
		// annotations; later shared-ID lookups read those pairs.
		var mediaKeys = importedMediaIds.ToList();
		var treatments = new List<IAnnotationRecord>();
		// Holds only newly created records, keyed by source media ID; a second DTO with the same
		// ID is rejected below.
		var insertByMediaId = new Dictionary<MediaId, IAnnotationRecord>();
		// Shared with FindParent as a cache; every parent in it is updated in the write pass,
		// which persists rotation changes.
		var parents = new List<IAnnotateableRecord>();
		int count = 0;

		// The setup pass fills the first 70% of progress, and the write pass fills the remaining
		// 30%.
		var setupStatus = status.ToRange(0.7f);
		foreach(var dto in Sources)
		{
			try
			{
				status.ThrowIfCancellationRequested();

				// Is there an original ID?
				if (!MediaId.TryParse(dto.MediaId, out var sourceMediaId))
				{
					throw new ImportException(
						$"Invalid media ID: '{dto.MediaId}'", File);
				}

				// Have we imported the original media?
				bool hasImportedMedia = mediaKeys.Any(
					k => MediaIdComparer.Default.Equals(k.MediaId, sourceMediaId)
				);

				if (hasImportedMedia)
				{
					continue;
				}

				// Find parent
				var parent = await FindParent(
					dto, parents, importedMediaIds, status.CancellationToken);
				if (parent == null)
				{
					throw new ImportException(
						$"Unable to locate parent for saved annotation: '{dto.MediaId}'", File);
				}

				// Check for an existing annotation for the treatment on the media record
				var fillDto = dto.Media?.Style?.Fill;
				// Rotation is copied onto the parent only when it is present and nonzero, and this
				// happens before the reuse check, so a reused annotation still sets it.
				if (fillDto != null && fillDto.RotationDegrees.TryGetValue(out float degrees)
					&& !degrees.IsEquivalentToZero())
				{
					var attrs = parent.GetAttributes();
					attrs.RotationDegrees = degrees;
				}
				var existing =
					await FindExistingAnnotationRecord(
						dto, parent, status.CancellationToken);

				// A reused record is not inserted, but its mapping is kept so that shared IDs in
				// later DTOs can resolve to it.
				if (existing.Treatment != null)
				{
					mediaKeys.Add(new(existing.Treatment.DatabaseId, sourceMediaId));
					treatments.Add(existing.Treatment);
					continue;
				}

				// Create the new treatment record
				var t = (IAnnotationRecord)parent.CreateChild();
				dto.CopyTo(t);
				// The new record is tied to the parent through the parent's AutoId.
				t.L2Id = parent.AutoId;
				// The barcode is zeroed when an existing child of the parent already has this
				// DTO's media ID.
				if (existing.IsBarcodeInUse)
				{
					t.BarcodeId = 0;
				}
				t.DisplayOrder = 0;
				t.Parent = parent;
				parent.Children.Add(t);

				if (insertByMediaId.ContainsKey(sourceMediaId))
				{
					throw new ImportException(
						$"Saved annotation with ID '{sourceMediaId}' was already added for import. There may have been conflicting IDs in the imported files.",
						File);
				}

				insertByMediaId.Add(sourceMediaId, t);
				treatments.Add(t);
			}
			catch(Exception ex)
			{
				// A failure affects only the current DTO; the loop continues with the next one.
				status.Exceptions.AddImportExceptions(ex, File);
			}
			finally
			{
				// Runs for skipped and failed DTOs too, so progress reaches 100% of the setup
				// range.
				setupStatus.SetPercentComplete(++count, Sources.Count);
			}
		}

		try
		{
			status.ThrowIfCancellationRequested();

			var insertStatus = status.ToRange(0.3f);

			count = 0;

			// All writes go through one read-write repository and take effect together at
			// CommitChanges.
			using(var repo = await ImportContext.Repository.OpenReadWrite())
			{
				// Insert records
				await repo.Insert(insertByMediaId.Values.ToReadOnly());

				// Limits of records that implement IHasLimit are inserted separately, with null
				// limits dropped.
				var limits = insertByMediaId.Values
					.OfType<IHasLimit>()
					.Select(h => h.Limit)
					.WhereNotNull();
				await repo.Insert(limits.ToReadOnly());
				await repo.Update(parents.AsReadOnlyArray());

				// Map media IDs to IDs
				foreach (var kvp in insertByMediaId)
				{
					// After this loop, mediaKeys covers prior imports, reused records and new
					// records alike.
					mediaKeys.Add(new(kvp.Value.DatabaseId, kvp.Key));
				}

				// Save treatments
				foreach (var kv in insertByMediaId)
				{
					// The source DTO is found again by parsing each source's media ID; the first
					// match is used.
					var dto = Sources.FirstOrDefault(s =>
						MediaId.TryParse(s.MediaId, out var id) && id == kv.Key);

					var t = kv.Value;

					// Set shared treatment IDs
					if (MediaId.TryParseEach(dto.SharedTreatmentMediaIds, out var sharedTreatmentMedia)
						&& sharedTreatmentMedia.Count > 0)
					{
						// Each shared media ID maps to the first key with an equal media ID; an
						// unmatched ID yields a default key whose empty DatabaseId is filtered
						// out. For example, shared IDs [A, B] with only A mapped give a
						// one-element array.
						var ids = sharedTreatmentMedia
							.Select(s => mediaKeys.FirstOrDefault(k => k.MediaId == s)
								.DatabaseId
							)
							.Where(d => !d.IsEmpty)
							.ToReadOnly();

						t.GetAttributes().SharedTreatments = ids.ToArray();
					}

					// Set shared clip IDs
					if (MediaId.TryParseEach(dto.SharedClipMediaIds, out var sharedClipMedia)
						&& sharedClipMedia.Count > 0)
					{
						var ids = sharedClipMedia
							.Select(s => mediaKeys.FirstOrDefault(k => k.MediaId == s)
								.DatabaseId
							)
							.Where(d => !d.IsEmpty)
							.ToReadOnly();

						t.GetAttributes().SharedClips = ids.ToArray();
					}

					// Set media ID in DTO with new media ID
					dto.MediaId = t.MediaId.ToString();
					dto.DisplayOrder = OblaRo.Dto.Dto.Create(t.DisplayOrder);

					// Save DTO
					var path = t.GetAbsoluteFilePath();
					XmlUtil.Save(dto, path, ImportContext.FileManager);

					insertStatus.SetPercentComplete(++count, insertByMediaId.Count);
				}

				// This second update persists the shared IDs set above, which were unknown at
				// insert time.
				await repo.Update(insertByMediaId.Values.ToReadOnly());
				await repo.CommitChanges();
			}


			// Associated records are loaded in a separate read, after the commit.
			await ImportContext.Repository.Read(
				r => r.LoadAssociatedRecords(
					insertByMediaId.Values.ToReadOnly()));

			// Both results are set only when the whole write pass succeeds; ImportedMedia lists
			// reused and new records.
			ImportedMedia = treatments.AsReadOnlyArray();
			ImportedMediaKeys = mediaKeys.AsReadOnlyArray();
		}
		catch(Exception ex)
		{
			status.Exceptions.AddImportExceptions(ex, File);
		}
	}

	/// <summary>
	/// The parent's media ID is the DTO's ID reduced to two levels; an unparseable ID gives the
	/// default. Cached parents are matched by exact media ID before the repository is searched.
	/// </summary>
	private async Task<IAnnotateableRecord?> FindParent(
		TreatmentDto dto, List<IAnnotateableRecord> loadedParents,
		IReadOnlyArray<MediaDatabaseKey> importedMediaIds,
		CancellationToken token = default)
	{
		var parentMediaId = MediaId.TryParse(dto.MediaId, out var id)
			? id.Reduce(2)
			: default;

		IAnnotateableRecord? parent = loadedParents.FirstOrDefault(p => p.MediaId == parentMediaId);
		if (parent != null)
		{
			return parent;
		}

		parent = await FindParent(
			parentMediaId, importedMediaIds, token);
		if(parent != null)
		{
			loadedParents.Add(parent);
		}
		return parent;
	}

	/// <summary>
	/// Resolution order is: an L2 record found through importedMediaIds by its L2 key; else a media
	/// ID rebuilt from an imported L1 plus the original L2 barcode; then a database search by media
	/// ID string. Children are loaded before the parent is returned.
	/// </summary>
	private async Task<IAnnotateableRecord?> FindParent(
		MediaId annotateableMediaId,
		IReadOnlyArray<MediaDatabaseKey> importedMediaIds,
		CancellationToken token = default)
	{
		IAnnotateableRecord? parent = null;
		using var repo = await ImportContext.Repository.OpenRead();

		// Check imported records
		var parentRecId = importedMediaIds
			.FirstOrDefault(i => i.MediaId == annotateableMediaId)
			.DatabaseId;
		if (!parentRecId.IsEmpty)
		{
			var parents = await repo.Select<IL2Media>(
				new RecordRange(new PrimaryKeyFilter(parentRecId[1]), 1));		// Index 1 = L2 ID
			// The result stays null if the selected record is not annotateable, which falls
			// through to the database search.
			parent = parents.FirstOrDefault() as IAnnotateableRecord;
		}
		else
		{
			// Maybe this is a saved annotation on a C1 imported media and the new L2 media has a random barcode ID.
			// Try to find media in a previously imported L1.
			var l1Id = annotateableMediaId.Reduce(1);
			var l1RecId = importedMediaIds.FirstOrDefault(i => i.MediaId == l1Id).DatabaseId;

			if (parentRecId.IsEmpty && !l1RecId.IsEmpty)
			{
				var l1s = await repo.Select<IL1Media>(
					new RecordRange(new PrimaryKeyFilter(l1RecId[0]), 1));		// Index 0 = L1 ID

				var l1 = l1s.FirstOrDefault();
				if(l1 != null)
				{
					// The rebuilt ID combines the new L1's Id with the source L2 barcode and is
					// used only by the search below.
					annotateableMediaId = new MediaId(l1.Id, annotateableMediaId.L2BarcodeId);
				}
			}
		}

		// Try to find in database
		if (parent == null)
		{
			// Only the first matching record is requested.
			var records = await repo.FindByMediaId(annotateableMediaId.ToString(),
				new FindMediaOptions(RecordRange.First), token);
			parent = records.FirstOrDefault() as IAnnotateableRecord;
		}

		// Load children to verify DisplayOrder is valid
		if(parent != null)
		{
			await parent.LoadChildren(repo, token);
		}

		return parent;
	}

	/// <summary>
	/// Reads every IL3 child of the parent and keeps those whose shared-annotation count equals the
	/// DTO's. It then filters them by AreEquivalent against a temporary record and drawing built
	/// from the DTO. When the DTO shares treatments, connected sources must also match the existing
	/// record's shared annotations one by one.
	/// </summary>
	private async Task<FindAnnotationRecordResult> FindExistingAnnotationRecord(
		TreatmentDto dto, IAnnotateableRecord parent, CancellationToken token)
	{
		var source = ImportContext.Repository.GetSource<IL3Media>();
		var filter = new ParentKeyFilter((IChildSource)source, parent.PrimaryKey);
		var range = new RecordRange(filter);

		// For example, 2 shared treatment IDs and 1 clip ID give 3, which is compared with
		// GetSharedAnnotationCount(false).
		int treatmentIdCount = dto.SharedTreatmentMediaIds?.Length ?? 0;
		int clipIdCount = dto.SharedClipMediaIds?.Length ?? 0;
		int sharedAnnotationCount = treatmentIdCount + clipIdCount;

		var all = (await ImportContext.Repository.Read(r => r.Select(source, range)))
			.OfType<IAnnotationRecord>()
			.ToReadOnly();

		var existingAnnotations = all
			.Where(t => t.GetSharedAnnotationCount(false) == sharedAnnotationCount)
			.ToReadOnly();

		// Computed over all children, whether or not any of them matches.
		bool isBarcodeInUse = all.Any(e => MediaId.TryParse(dto.MediaId, out var id)
			&& id == e.MediaId);

		if(!existingAnnotations.Any())
		{
			return new FindAnnotationRecordResult(null, isBarcodeInUse);
		}

		var t = (IAnnotationRecord)parent.CreateChild();
		t.Parent = parent;
		dto.CopyTo(t);
		var newD = new MediaDrawing(new MediaRecordSet(t, t, parent));
		dto.CopyTo(newD, false);

		var withMatchingIds = new List<IAnnotationRecord>();
		foreach(var e in existingAnnotations)
		{
			if(AreEquivalent(dto, newD, e))
			{
				withMatchingIds.Add(e);
			}
		}

		if (withMatchingIds.Count == 0)
		{
			return new FindAnnotationRecordResult(null, isBarcodeInUse);
		}

		// If there are no shared children, verify the treatment is the same
		if (!(dto.SharedTreatmentMediaIds?.Length > 0))
		{
			var result = withMatchingIds.FirstOrDefault(
				e => MediaId.TryParse(dto.MediaId, out var id) && id == e.MediaId)
				?? withMatchingIds.FirstOrDefault();

			return new FindAnnotationRecordResult(result, isBarcodeInUse);
		}

		// Multi-treatment compare
		var theirTreatments = GetSources(dto, false);
		// Sources missing from this import are dropped, so for example 2 shared treatment IDs with
		// only 1 found source give no match.
		if(dto.SharedTreatmentMediaIds?.Length != theirTreatments.Count)
		{
			return new FindAnnotationRecordResult(null, isBarcodeInUse);
		}

		var children = new List<IAnnotationRecord>();
		var childDrawings = new List<MediaDrawing>();
		for(int i = 0; i < theirTreatments.Count; i++)
		{
			var child = theirTreatments[i];
			var childTreatment = (IAnnotationRecord)parent.CreateChild();
			childTreatment.Parent = parent;
			child.CopyTo(childTreatment);
			children.Add(childTreatment);

			var childDrawing = new MediaDrawing(new(childTreatment, childTreatment, parent));
			child.CopyTo(childDrawing, false);
			childDrawings.Add(childDrawing);
		}

		var withMatchingChildTreatments = new List<IAnnotationRecord>();
		var existingChildTreatments = withMatchingIds;
		foreach (var ex in existingChildTreatments)
		{
			// A candidate can match only if it has more shared annotations than there are
			// children; comparison starts at shared index 1, so source i pairs with
			// SharedAnnotations[i+1].
			bool match = ex.SharedAnnotations.Count > children.Count;
			for (int i = 0; i < children.Count && i + 1 < ex.SharedAnnotations.Count; i++)
			{
				if(!AreEquivalent(theirTreatments[i], childDrawings[i], ex.SharedAnnotations[i+1]))
				{
					match = false;
					break;
				}
			}

			if(match)
			{
				withMatchingChildTreatments.Add(ex);
			}
		}

		if (withMatchingChildTreatments.Count == 0)
		{
			return new FindAnnotationRecordResult(null, isBarcodeInUse);
		}

		var foundTreatment = withMatchingChildTreatments.FirstOrDefault(
			e => MediaId.TryParse(dto.MediaId, out var id) && id == e.MediaId)
			?? withMatchingChildTreatments.FirstOrDefault();

		return new FindAnnotationRecordResult(foundTreatment, isBarcodeInUse);
	}


	/// <summary>
	/// Compare to an existing annotations.
	/// </summary>
	private bool AreEquivalent(TreatmentDto imported, MediaDrawing importedDrawing, IAnnotationRecord existing)
	{
		try
		{
			// The existing record's drawing is filled from its saved XML when that file exists;
			// otherwise it stays as built from the record.
			var parent = existing.Parent as IL2Media;
			var existingDrawing = new MediaDrawing(new(existing, existing, parent));

			TreatmentDto? existingDto = null;
			if (existing.TryFindExistingMediaPath(out var path))
			{
				existingDto = XmlUtil.Load<TreatmentDto>(path);
				existingDto.CopyTo(existingDrawing, false);
			}

			// A DTO without a media type never matches.
			if (!imported.MediaType.TryGetValue(out MediaType mediaType)
				|| mediaType != existing.MediaType)
			{
				return false;
			}

			if(existing is IClipRecord clip && mediaType == MediaType.Video)
			{
				var timeRange = clip.TimeRange;
				var limit = imported.Limit;
				// Video clip bounds must agree within 0.01 s; for example, an existing begin of
				// 1.005 s matches a StartTime of 1.0.
				bool beginMatches = timeRange.Begin.TotalSeconds.IsEquivalent(
					limit?.StartTime, Tolerance.Offset(0.01f));
				bool endMatches = timeRange.End.TotalSeconds.IsEquivalent(
					limit?.StopTime, Tolerance.Offset(0.01f));

				if(!beginMatches || !endMatches)
				{
					return false;
				}
			}

			// Compare shared IDs
			var existingSharedIds = existing.GetSharedMediaIds()
				.SelectDistinctToArray(i => i.Reduce(2));
			var shareTreatmentIds = (imported.SharedTreatmentMediaIds ?? Enumerable.Empty<string>()).Select(
				i => MediaId.TryParse(i, out var id)
					? new MediaId?(id.Reduce(2))
					: null)
				.WhereHasValue()
				.Distinct(MediaIdComparer.Default)
				.ToArray();
			var sharedClipIds = (imported.SharedClipMediaIds ?? Enumerable.Empty<string>()).Select(
				i => MediaId.TryParse(i, out var id)
					? new MediaId?(id.Reduce(2))
					: null)
				.WhereHasValue()
				.Distinct(MediaIdComparer.Default)
				.ToArray();

			var importedSharedIds = shareTreatmentIds.Concat(sharedClipIds).ToArray();

			if(existingSharedIds.Length != importedSharedIds.Length)
			{
				return false;
			}

			for(int i=0; i<existingSharedIds.Length; i++)
			{
				var existingId = existingSharedIds[i];
				var importedId = importedSharedIds[i];
				if(existingId != importedId)
				{
					return false;
				}
			}

			// Compare layouts
			var existingLayout = existingDto?.ParentLayout?.Create();
			// The check is skipped only when both the saved layout and the existing drawing's
			// layout are null; otherwise the saved layout must exist and match within 0.01.
			if(!(existingLayout == null && existingDrawing.ParentLayout == null))
			{
				if((existingLayout == null || !existingLayout.IsEquivalent(
					importedDrawing.ParentLayout,
					Tolerance.Offset(0.01f))))
				{
					return false;
				}
			}

			// Compare locks
			bool isPaneLocked = existingDto?.IsPaneContentLocked.TryGetValue(out bool isLocked) == true && isLocked;
			if(isPaneLocked != importedDrawing.IsParentContentLocked)
			{
				return false;
			}

			// Compare
			if(!existingDrawing.IsEquivalent(importedDrawing, true,
				Tolerance.Offset(0.01f)))
			{
				return false;
			}

			// Descendants are compared pairwise by index, so the same children in a different
			// order do not match.
			var existingChildren = existingDrawing.Children.Descendants;
			var importedChildren = importedDrawing.Children.Descendants;

			if(existingChildren.Count != importedChildren.Count)
			{
				return false;
			}

			int count = existingChildren.Count;
			for(int i=0; i<count; i++)
			{
				if(!existingChildren[i].IsEquivalent(importedChildren[i]))
				{
					return false;
				}
			}
		}
		catch(Exception ex)
		{
			// Any exception is logged and treated as no match.
			Log.Warning($"Exception while checking existing annotation: {ex.Message}", Logging.LogAspect.FileSystem, ex.ToString());
			return false;
		}

		return true;
	}

	// Includes imported sources for all connected annotations
	private IReadOnlyArray<TreatmentDto> GetSources(TreatmentDto dto, bool includeDto)
	{
		if(dto.SharedTreatmentMediaIds == null
			|| dto.SharedTreatmentMediaIds.Length == 0)
		{
			if (dto.SharedClipMediaIds == null
				|| dto.SharedClipMediaIds.Length == 0)
			{
				if(!includeDto)
				{
					return ReadOnlyArray<TreatmentDto>.Empty;
				}
				return dto.AsReadOnlyArrayOf();
			}
		}

		var sharedTreatmentIds = MediaId.TryParseEach(dto.SharedTreatmentMediaIds, out var parsedTreatmentIds)
			? parsedTreatmentIds : ReadOnlyArray<MediaId>.Empty;
		var sharedClipIds = MediaId.TryParseEach(dto.SharedClipMediaIds, out var parsedClipIds)
			? parsedClipIds : ReadOnlyArray<MediaId>.Empty;

		var connected = sharedTreatmentIds.Concat(sharedClipIds)
			.Select(i => Sources.FirstOrDefault(s
				=> MediaId.TryParse(s.MediaId, out var id) && id == i))
			.WhereNotNull().ToReadOnly();

		if(includeDto)
		{
			return connected.Prepend(dto).ToReadOnly();
		}
		return connected;
	}

	/// <summary>
	/// Sources whose media ID does not parse sort at the position of the default media ID.
	/// </summary>
	private static IReadOnlyArray<TreatmentDto> GetSources(IReadOnlyArray<TreatmentDto> sources)
	{
		return sources
			.OrderBy(s => MediaId.TryParse(s.MediaId, out var id)
				? id
				: default,
				MediaIdComparer.Default
			)
			.ToReadOnly();
	}

	/// <summary>
	/// A null Treatment means no reusable record was found; IsBarcodeInUse is reported either way.
	/// </summary>
	private readonly struct FindAnnotationRecordResult
	{
		public readonly bool IsBarcodeInUse;
		public readonly IAnnotationRecord? Treatment;

		public FindAnnotationRecordResult(IAnnotationRecord? t, bool isBarcodeInUse)
		{
			IsBarcodeInUse = isBarcodeInUse;
			Treatment = t;
		}
	}
}
