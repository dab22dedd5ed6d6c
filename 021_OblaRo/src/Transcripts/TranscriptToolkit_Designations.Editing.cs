using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Transcripts
{

	public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
	{
		public bool SetRange(Designation? designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned)
		{
			if (designation?.Limit is not ILimit limit)
				return false;

			var parentLimit = designation?.Parent?.Limit;
			if (parentLimit != null)
			{
				// The limit always takes its parent's segment barcode before any other check.
				if (parentLimit.SegmentBarcodeId != limit.SegmentBarcodeId)
					limit.SegmentBarcodeId = parentLimit.SegmentBarcodeId;
			}

			var oldValue = limit.PageLineRange;
			// An unchanged range reports false unless the caller forces a time refresh.
			if (!forceUpdateTimeIfUntuned && oldValue == pageLineRange) return false;

			// The tuned flags are captured before the range changes. A tuned edge keeps its manual
			// time, even when the update is forced.
			var isStartTuned = limit.IsStartTuned;
			var isStopTuned = limit.IsStopTuned;

			limit.PageLineRange = pageLineRange;

			var startWasChanged = (oldValue.Begin != pageLineRange.Begin);
			var stopWasChanged = (oldValue.End != pageLineRange.End);

			if (!forceUpdateTimeIfUntuned)
			{
				// If each edge was either left unchanged or is tuned, no video time needs
				// recomputing.
				if (isStartTuned || !startWasChanged)
				{
					if (isStopTuned || !stopWasChanged)
						return true;
				}
			}

			// From here on, a false or early true return leaves the new range assigned without
			// refreshed times.
			if (!OblaRoContext.Case.TryHold(out var caseContext)) return false;
			using var _ = caseContext;

			if (!designation.TryGetTranscriptLines(out var lines)) return false;

			var beginLine = lines.FindLineIndex(limit.PageLineRange.Begin);
			var endLine = lines.FindLineIndex(limit.PageLineRange.End);
			if (beginLine < 0 || endLine < 0)
				return true;

            var startLine = lines[beginLine];
			var stopLine = lines[endLine];

			if (!limit.IsStartTuned)
				limit.SetBeginTime(startLine.VideoStartTime);

			if (!limit.IsStopTuned)
				limit.SetEndTime(stopLine.VideoStopTime);

			designation.SetDefaultName();
			return true;
		}

		public async Task InsertScripts(IReadOnlyList<DesignationScript> scripts, bool backupExistingBefore, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo)
		{
			// See if any existing designations need to be replaced, and back them up if so
			var ids = scripts.Select(d => d.Id).WhereNotNull().ToList();
			var replacementScripts = new List<DesignationScript>();

			var deletedScripts = ReadOnlyArray<DesignationScript>.Empty;

			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return;
			using var _ = caseContext;

			var range = new RecordRange(new L1BarcodeInFilter(ids.ToArray()));
			var scriptsToReplace = (await repo.Select<IL1Media>(range)).ToReadOnlyWhereOfType<DesignationScript>();

			foreach (var d in scripts)
			{
				if (scriptsToReplace.FirstOrDefault(r => BarcodeComparer.Default.Equals(r.Id, d.Id)) != null)
					replacementScripts.Add(d);
			}

			// Backup the scripts to replace, if any
			var originalIdByBackupId = await BackupScripts(scriptsToReplace, disallowedBackupIds, repo);

			// Get flattened list of new records to insert for the given scripts
			var newScenes = scripts.SelectMany(r => r.Children).ToReadOnly();
			var newDesignations = newScenes.Select(r => r.Attachment).WhereNotNull().OfType<Designation>().ToReadOnly();
			var newLimits = newDesignations.Select(d => d.Limit).WhereNotNull().ToReadOnly();
			var newLinks = newDesignations.SelectMany(d => d.Children).ToReadOnly();

			// Every new designation must carry a limit, so that limits pair one-to-one with
			// designations.
			Guard.IsTrue(newDesignations.Count == newLimits.Count, "countsAreEqual");

			// Insert the highest level records first (the scripts), so that the child records (scenes etc.)
			// that belong to them can be automatically associated with them by their barcode ID
			await repo.Insert(scripts);		
			
			await repo.Insert(newDesignations);
			await repo.Insert(newLimits);
			// Set source properties on all new scenes
			foreach (var scene in newScenes)
			{
				// SourceId reads each designation's DatabaseId, so this loop has to stay after the
				// designations are inserted.
				scene.SourceId = scene.Attachment?.DatabaseId.ToString();
				scene.SourceType = MediaType.Designation;
			}
			await repo.Insert(newScenes);
			await repo.Insert(newLinks);

			if (scriptsToReplace.Count > 0)
			{
				// Replace existing usages of backed-up scripts (L2s, L4s, notebooks)
				await UpdateReferences(scriptsToReplace, scripts, originalIdByBackupId, repo);

				// When backupExistingBefore is true, the renamed backups are kept. Otherwise they
				// are deleted, but only after every reference has been moved to the new scripts.
				if (!backupExistingBefore)
					deletedScripts = scriptsToReplace;
			}

			// Delete the old scripts if they were not backed up
			await repo.Delete(deletedScripts);
		}

		public async Task<string?> GetAvailableDesignationScriptId(string? id = null, bool doNotCheckDatabaseIds = false)
		{
			if (!OblaRoContext.Case.TryHold(out var caseContext))
				throw new CaseNotAvailableException();
			using var _ = caseContext;

			using var repo = await caseContext.Repository.OpenRead();
			return await GetAvailableDesignationScriptId(id, doNotCheckDatabaseIds, null, repo);
		}

		private static async Task<string?> GetAvailableDesignationScriptId(string? id, bool doNotCheckDatabaseIds, IReadOnlyList<string>? disallowedBackupIds, IRepositoryReadContext repo)
		{
			var appendUnderscore = true;
			if (string.IsNullOrWhiteSpace(id))
			{
				// With no id given, the default prefix "DL1" is used and no underscore is added
				// before the suffix.
				id = "DL1";
				appendUnderscore = false;
			}

			disallowedBackupIds ??= [];

			var ids = new List<string?>();

			if (!doNotCheckDatabaseIds)
				ids.AddRange(await BarcodeHelper.GetIdsWithMatchingPrefix(id, repo));
				
			// Disallowed backup ids stay reserved even when the database check is skipped.
			ids.AddRange(disallowedBackupIds);

			return BarcodeHelper.GetFirstAvailableId(id, ids, appendUnderscore);
		}
		
		private static async Task<Dictionary<string, string>> BackupScripts(IReadOnlyList<DesignationScript> records, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo)
		{
			var originalIdByBackupId = new Dictionary<string, string>();

			if (records.Count > 0)
			{
				foreach (var r in records)
				{
					// The backup id is built from the original id plus "_backup", skipping ids
					// already in the database or in disallowedBackupIds.
					var backupId = await GetAvailableDesignationScriptId(r.Id + "_backup", false, disallowedBackupIds, repo)!;
					// Add throws if the same backup id comes up twice.
					originalIdByBackupId.Add(backupId!, r.Id);					
					// The id is changed in place, so UpdateReferences can map each backup id back
					// to the original id through the returned dictionary.
					r.Id = backupId!;
				}
				await repo.Update(records);
			}

			return originalIdByBackupId;
		}

		private static async Task UpdateReferences(IReadOnlyArray<DesignationScript> recordsToReplace,
			IReadOnlyList<DesignationScript> allRecords, Dictionary<string, string> originalIdByBackupId, IRepositoryReadWriteContext repo)
		{
			if (recordsToReplace.Count == 0)
				return;

			// For each backup script (one that is being REPLACED by one of the new ones),
			// find the one in the ORIGINAL list whose new ID matches our backup ID, and update
			// any references to point to that new one
			foreach (var r in recordsToReplace)
			{
				// r.Id now holds the backup id. If the mapping is missing, the empty id matches no
				// new script and the record is skipped.
				var originalId = (originalIdByBackupId.TryGetValue(r.Id, out var s)) ? s : "";

				var replacementScript = allRecords.FirstOrDefault(d => BarcodeComparer.Default.Equals(d.Id, originalId));
				if (replacementScript == null)
					continue;

				var idRange = new RecordRange(new MediaAttachmentDatabaseIdInFilter(r.DatabaseId));

				var referencingL2 = (await repo.Select<IL2Media>(idRange)).ToReadOnly<IRecordWithAttachment>();
				var referencingL4 = (await repo.Select<IL4Media>(idRange)).ToReadOnly<IRecordWithAttachment>();

				var notebookIdRange = new RecordRange(new NotebookAttachmentDatabaseIdInFilter(r.DatabaseId));
				var referencingNotebooks = await repo.Select<Notebook>(notebookIdRange);

				if (referencingL2.Count > 0)
				{
					foreach (var m in referencingL2)
						m.Attachment = replacementScript;
					await repo.Update(referencingL2);
				}

				if (referencingL4.Count > 0)
				{
					foreach (var m in referencingL4)
						m.Attachment = replacementScript;
					await repo.Update(referencingL4);
				}

				if (referencingNotebooks.Count > 0)
				{
					// Only notebooks that require an attachment are re-pointed, although the whole
					// fetched set is written back.
					foreach (var n in referencingNotebooks.Where(n => n.IsAttachmentRequired))
					{
						n.Attachment = replacementScript;
						n.Name = replacementScript.DatabaseId.ToString();
					}
					await repo.Update(referencingNotebooks);
				}
			}
		}

		public Task<bool> UpdateDesignation(Designation designation, PageLineRange range,
			IRepositoryReadWriteContext repo)
		{
			return UpdateDesignation(designation, range, 0, 0, repo);
		}

		public async Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst, int offsetFromLast, IRepositoryReadWriteContext repo)
		{
			if (!designation.TryGetTranscriptLines(out var allLines))
				throw new Exception("Failed to load transcript lines.");

			// The offsets shift the found indexes. For example, with a range at indexes 10..20,
			// offsetFromFirst 1 and offsetFromLast -1 give 11..19, which is 9 lines.
			var beginIndex = allLines.FindLineIndex(range.Begin) + offsetFromFirst;
			var endIndex = allLines.FindLineIndex(range.End) + offsetFromLast;
			Guard.IsTrue(beginIndex >= 0 && endIndex <= allLines.Count - 1 && beginIndex <= endIndex, "isLinesValid");

			// Both ends are inclusive, hence the +1.
			var newLines = allLines.Skip(beginIndex).Take(endIndex - beginIndex + 1).ToReadOnly();

			return await UpdateDesignation(designation, newLines, false, repo);
		}

		public Task<ISceneRecord?> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, IRepositoryReadWriteContext repo)
		{
			return SplitDesignation(scene, designation, firstPageLineAtSplit, 0, 0, repo);
		}

		public async Task<ISceneRecord?> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset, int removeLineCountBeforeSplit, IRepositoryReadWriteContext repo)
		{
			Guard.IsNotNull(scene, nameof(scene));
			Guard.IsNotNull(designation, nameof(designation));

			if (!OblaRoContext.Case.TryHold(out var caseContext))
				return null;
			using var _ = caseContext;

			if (!designation.Parent!.Parent!.TryGetTranscriptLines(out var allLines))
				throw new Exception("Failed to load transcript lines.");
			
			var script = scene.Parent;
			Guard.IsNotNull(script, nameof(script));
			await script!.LoadChildren(caseContext.Repository);

			var limit = designation.Limit;
			var segment = designation.Parent;
			var splitIndex = script.Children.IndexOf(scene);

			Guard.IsNotNull(limit, nameof(limit));
			Guard.IsNotNull(segment, nameof(segment));
			Guard.IsBetween(0, script.ChildCount - 1, splitIndex, nameof(splitIndex));

			var bottomNewStart = allLines.FindLineIndex(firstPageLineAtSplit) + offset;
			var limitEnd = allLines.FindLineIndex(designation.Limit.LastPageLine);
		
			// The lower bound of 1 keeps at least one transcript line available before the bottom
			// half.
			Guard.IsBetween(1, allLines.Count - 1, bottomNewStart, nameof(bottomNewStart));
			
			var limitBegin = allLines.FindLineIndex(designation.Limit.FirstPageLine);
			// The top half ends just before the lines dropped at the split. For example, with
			// bottomNewStart 40 and removeLineCountBeforeSplit 2, the top stops at index 37, and
			// indexes 38 and 39 belong to neither half.
			var topNewStop = bottomNewStart - removeLineCountBeforeSplit - 1;

			Guard.IsBetween(0, allLines.Count - 2, topNewStop, nameof(topNewStop));

			// Both halves are inclusive slices. The top runs from limitBegin to topNewStop, and
			// the bottom from bottomNewStart to limitEnd.
			var topLines = allLines.Skip(limitBegin).Take(topNewStop - limitBegin + 1).ToReadOnly();
			var bottomLines = allLines.Skip(bottomNewStart).Take(limitEnd - bottomNewStart + 1).ToReadOnly();

			if (topLines.IsEmpty || bottomLines.IsEmpty)
				throw new ArgumentException("The split specified would create an empty list.");

			// Get the line number of the page line that the TOP section will end at. Any questions
			// and answers that come after this line need to be moved, or deleted.
			var bottomFirstLine = bottomLines[0];

			// Get the questions in the TOP and BOTTOM segments
			var topLinks = designation.Children.Where(d => d.PageLine < bottomFirstLine.PageLine).ToReadOnly();
			// Links on or after the bottom's first page line move to the bottom, including any
			// that sit in the dropped gap. Those fail the range check below and are offered for
			// removal.
			var bottomLinks = designation.Children.Where(d => d.PageLine >= bottomFirstLine.PageLine).ToReadOnly();

			// Get the "out of range" links for the top and bottom newly designated segments,
			// and remove any we don't want
			var topOutOfRangeLinks = GetLinksOutOfRange(topLinks, topLines);
			var bottomOutOfRangeLinks = GetLinksOutOfRange(bottomLinks, bottomLines);
			var linksToRemove = topOutOfRangeLinks.Concat(bottomOutOfRangeLinks).ToList();
			if (!await ConfirmLinksOutOfRange(linksToRemove))
				return null;

			// Save a reference to the edited lines in the doc before reloading it
			var editedLines = designation.Attributes?.EditedLines;
			// The saved list is a separate copy, so the bottom half keeps the original edited
			// lines even after the top designation is updated.
			if (editedLines is { Count: > 0 })
				editedLines = [.. editedLines];

			using var sus1 = script.BeginNotifySuspensionScope();

			// Load the segment's designations before making any changes to them, since loading
			// them AFTER removing one will cause it to be re-added to the collection!
			await segment.LoadChildren(repo);

			var top = designation;
			var bottom = segment.CreateChild();
			// The bottom starts from a full clone of the original limit. UpdateDesignation below
			// then narrows it to the bottom lines.
			bottom.Limit = (Limit)limit.Clone(true, true);

			// Move the out-of-the-top-range links to the bottom first,
			// then update the top limits, and the bottom limits, clearing the edited lines in each
			top.Children.RemoveRange(bottomLinks);
			await UpdateDesignation(top, topLines, true, repo);

			bottom.Children.AddRange(bottomLinks);
            bottom.Attributes = top.Attributes?.Clone(true);
            // This replaces the EditedLines that came with the cloned attributes with the copy
            // saved before the top was changed.
            bottom.GetAttributes().EditedLines = editedLines;
            segment.Children.Add(bottom);
			await UpdateDesignation(bottom, bottomLines, true, repo);
			await repo.Update(bottomLinks);
			await repo.Save(segment);

			var bottomScene = (ISceneRecord)script.CreateChild();
			bottomScene.SetDefaults(OblaRoContext.AppSettings);
			bottomScene.Attachment = bottom;
			scene.Attributes?.CopyTo(bottomScene.GetAttributes(), true);
			bottomScene.WaitSeconds = scene.WaitSeconds;

			// Place at the top scene's index, and push the top segment down 1
			script.Children!.Insert(splitIndex + 1, bottomScene);
			// The new scene goes straight after the split scene. The reassignment returns the
			// siblings whose display order changed, and only those are updated below.
			var updated = script.Children!.ReassignDisplayOrder();
			await repo.Save(bottomScene);
			await repo.Save(script);
			await repo.Update(updated);

			return bottomScene;
		}
	}
}
