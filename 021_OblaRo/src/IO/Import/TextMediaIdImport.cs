/*
 * Collects media IDs from the first data field of each tagged text line, then matches them against
 * the repository. ImportLine fills ImportedMediaIds. GetImportedRecords looks up all IDs in one
 * repository query and pairs each imported ID with its record by binary search; IDs with no match
 * go into MissingMediaIds. SaveChanges reports every missing ID as an ImportException, and
 * OnChangesCommitted empties both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import
{
	public abstract class TextMediaIdImport<TParent, TChild> : TaggedTextImport<TParent, TChild>
		where TParent : class, IParentRecord
		where TChild : class, IChildRecord, IRecordWithAttachment
	{
		// MARK: - Properties
		
		protected IndexedList<MediaId> MissingMediaIds { get; } = new();
		
		protected IndexedList<MediaId> ImportedMediaIds { get; } = new();
		
		// MARK: - Constructors
		
		protected TextMediaIdImport(string path, IImportContext importContext) : base(path, importContext) { }
		
		protected TextMediaIdImport(string path, TParent parent, IImportContext importContext) :
			base(path, parent, importContext) { }
		
		// MARK: - Method Overrides
		
		protected override Task ImportLine(TaggedImportLine line, IExecutionStatus status)
		{
			if (line.IsEmpty)
				return Task.CompletedTask;
			
			// Read the MediaID
			string? mediaIdStr = line.DataFields?.FirstOrDefault();
			// An empty or unparseable first field is skipped silently, so no missing-media error
			// is reported for that line.
			if (MediaId.TryParse(mediaIdStr, out var mediaId))
				ImportedMediaIds.Add(mediaId);
			
			return Task.CompletedTask;
		}
		
		protected override async Task<IReadOnlyArray<IMediaRecord>> GetImportedRecords(IRepositoryReadContext repo, IExecutionStatus status)
		{
			IReadOnlyArray<MediaId> mediaIds = ImportedMediaIds.ReadOnly;
			if (mediaIds.Count == 0)
				return ReadOnlyArray<IMediaRecord>.Empty;
			
			// Lookup the media IDs
			status.Message = $"Finding {mediaIds.Count:N0} media IDs...";
			List<IMediaRecord> records = (await repo.FindByMediaId(mediaIds, token: status.CancellationToken)).ToList();
			
			List<MediaId> foundIds = records.Select(static m => m.MediaId).ToList();
			// Both lists are sorted with the same comparer, so position i in foundIds belongs to
			// records[i]; BinarySearch also requires this ordering.
			records.Sort(static (x, y) => MediaIdComparer.Default.Compare(x.MediaId, y.MediaId));
			foundIds.Sort(MediaIdComparer.Default);
			
			// Find records corresponding to the imported media IDs
			status.Message = "Checking for missing media...";
			var importedRecords = new List<IMediaRecord>();
			foreach (MediaId mediaId in mediaIds)
			{
				int index = foundIds.BinarySearch(mediaId);
				// A negative result means the repository returned no record for this ID.
				if (index < 0)
				{
					// The Contains check lists an ID only once, even when several lines name it.
					if (!MissingMediaIds.Contains(mediaId))
						MissingMediaIds.Add(mediaId);
					continue;
				}
				
				IMediaRecord record = records[index];
				importedRecords.Add(record);
			}
			
			status.Message = string.Empty;
			status.PercentComplete = 1;
			
			return importedRecords.AsReadOnlyArray();
		}
		
		protected override Task OnChangesCommitted()
		{
			MissingMediaIds.Clear();
			ImportedMediaIds.Clear();
			
			return base.OnChangesCommitted();
		}
		
		protected override async Task SaveChanges(IRepositoryReadWriteContext repo, IExecutionStatus status)
		{
			try
			{
				// The finally block adds the missing-media errors even when the base save throws.
				await base.SaveChanges(repo, status);
			}
			finally
			{
				// Report the media IDs that no media was found for
				foreach (MediaId mediaId in MissingMediaIds)
					status.Exceptions.Add(new ImportException($"No media found for '{mediaId}'", this));
			}
		}
	}
}
