/*
 * Maintains the mapping from page/line ranges to segment barcode ids for a list of transcript line
 * view models, and supports the sync view around it. UpdateSegmentLimits merges ranges through
 * MergeAdjacentRanges, stretches the ranges until they tile every line, and writes the result back
 * into segments and line sync info. AddProblems records sync problems and drops their ranges from
 * the same kind of dictionary, and AssignProblems then moves those problems onto the lines on the
 * main thread. Other members look up segments and time ranges from page lines and collect
 * transcript naming details, prompting the user when needed. The explicit ITranscriptToolkit
 * members forward to the class's own methods of the same name.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Views;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{
	private static void MergeAdjacentRanges(Dictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRange)
	{
		// Only barcode ids that own more than one range are merged, and the id list is built with
		// ToList before the dictionary is changed. Example: 7→1:1–1:5, 8→1:6–1:10 and 7→2:1–2:3
		// would merge id 7 into 1:1–2:3. That range covers id 8's range, so the ranges stay as
		// they are.
		foreach (int barcodeId in segmentBarcodeIdsByPageLineRange.GroupBy(k => k.Value).Where(g => g.Count() > 1).Select(g => g.Key).ToList())
		{
			// Find all ranges with this barcode and merge them
			var rangesWithBarcode = segmentBarcodeIdsByPageLineRange.Where(k => k.Value == barcodeId).ToList();
			PageLine begin = rangesWithBarcode.Min(r => r.Key.Begin);
			PageLine end = rangesWithBarcode.Max(r => r.Key.End);
			PageLineRange mergedRange = new(begin, end);

			// Check if merging would create an overlap with any other barcode's range
			if (!segmentBarcodeIdsByPageLineRange.Any(k => k.Value != barcodeId && k.Key.Overlaps(mergedRange)))
			{
				// Safe to merge - remove old ranges and add merged one
				foreach (KeyValuePair<PageLineRange, int> range in rangesWithBarcode)
				{
					// The old keys are removed before the merged key is added, so a merged range
					// equal to an old key does not collide with it.
					segmentBarcodeIdsByPageLineRange.Remove(range.Key);
				}
				segmentBarcodeIdsByPageLineRange.Add(mergedRange, barcodeId);
			}
		}
	}

	private static void SetSegmentBegin(IReadOnlyList<ITranscriptLineViewModel> lines)
	{
		if (lines.Count == 0)
		{
			return;
		}

		var firstIndex = lines[0].LineIndex;
		// The id of the line just before the first given line is used as the starting value, so a
		// segment that carries on from earlier lines is not marked again. With no earlier line,
		// the start is -1.
		var lastId = firstIndex > 0 ? lines[firstIndex - 1].SyncInfo.SegmentBarcodeId : -1;

		foreach (var l in lines)
		{
			int id = l.SyncInfo.SegmentBarcodeId;
			// Ids of zero or below never start a segment and leave lastId as it was. Example: ids
			// 3,3,0,3,4 give true,false,false,false,true.
			if (id > 0 && id != lastId)
			{
				l.IsFirstInSegment = true;
				lastId = id;
				continue;
			}
			l.IsFirstInSegment = false;
		}
	}

	/// <summary>
	/// Changes the synched dictionary in place so that, in page/line order, its ranges cover the
	/// lines from first to last with no gaps. The full dictionary is only read, to find how far
	/// back a segment may reach.
	/// </summary>
	private static void UpdateSegmentLimits(Dictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRangeSynched,
		Dictionary<PageLineRange, int> segmentBarcodeIdsByPageLineRangeFull,
		IReadOnlyList<ITranscriptLineViewModel> lines,
		IReadOnlyList<ITranscriptSegmentViewModel> segments)
	{
		if (lines.Count == 0 || segments.Count == 0)
		{
			return;
		}

		ITranscriptLineViewModel firstLine = lines[0];
		ITranscriptLineViewModel lastLine = lines[^1];

		// First merge any adjacent ranges with same barcodeID that can expand into lines without causing overlapping ranges
		MergeAdjacentRanges(segmentBarcodeIdsByPageLineRangeSynched);

		PageLineRange fullRange = new(firstLine.Item.PageLine, lastLine.Item.PageLine);

		// With no synched ranges left, one range with id 1 takes every line.
		if (segmentBarcodeIdsByPageLineRangeSynched.Count == 0)
		{
			segmentBarcodeIdsByPageLineRangeSynched.Add(fullRange, 1);
		}

		// The keys are copied into a sorted list because the loop replaces dictionary keys as it
		// goes.
		var ranges = segmentBarcodeIdsByPageLineRangeSynched.Keys.Order().ToList();
		for (var i = 0; i < ranges.Count; i++)
		{
			PageLineRange range = ranges[i];
			int segmentId = segmentBarcodeIdsByPageLineRangeSynched[range];
			PageLine newBegin = i == 0 ? fullRange.Begin : range.Begin;

			// Check if we should expand into the previous segment's territory (i > 0)
			// This handles the case where we need to adjust boundaries for non-sequential rages
			if (i > 0)
			{
				PageLine prevEnd = ranges[i - 1].End;
				int prevIdx = lines.FindLineIndex(prevEnd);
				// This value stays at range.Begin when the previous end is not found or is the
				// last line, and the expansion test below can then never pass.
				PageLine prevMinBegin = newBegin; // Minimum allowed begin.
				if (prevIdx >= 0 && prevIdx < lines.Count - 1)
				{
					prevMinBegin = lines[prevIdx + 1].Item.PageLine;
				}

				// Check if this segment has ranges in the full ranges that extend before current begin
				// In this case we expand the segment so that there are no "holes"
				List<PageLineRange> segmentRangesInFull = segmentBarcodeIdsByPageLineRangeFull
					.Where(kv => kv.Value == segmentId)
					.Select(kv => kv.Key)
					.Order()
					.ToList();

				if (segmentRangesInFull.Count > 0)
				{
					PageLine fullMinBegin = segmentRangesInFull[0].Begin;

					// Only expand if the full range begin is within the previous segment's territory
					if (fullMinBegin > prevMinBegin && fullMinBegin < range.Begin)
					{
						newBegin = fullMinBegin;
					}
				}
			}

			if (newBegin != range.Begin)
			{
				segmentBarcodeIdsByPageLineRangeSynched.Remove(range);
				segmentBarcodeIdsByPageLineRangeSynched.Add(new PageLineRange(newBegin, range.End), segmentId);
			}
		}

		// Because we may have changed begin lines, we need to set end lines
		ranges = segmentBarcodeIdsByPageLineRangeSynched.Keys.Order().ToList();
		for (var i = 0; i < ranges.Count; i++)
		{
			PageLineRange range = ranges[i];
			int segmentId = segmentBarcodeIdsByPageLineRangeSynched[range];
			PageLine newLastLine = lastLine.Item.PageLine;
			if (i < ranges.Count - 1)
			{
				PageLine nextBegin = ranges[i + 1].Begin;
				int nextIdx = lines.FindLineIndex(nextBegin);
				if (nextIdx > 0)
				{
					newLastLine = lines[nextIdx - 1].Item.PageLine;
				}
			}

			if (newLastLine != range.End)
			{
				segmentBarcodeIdsByPageLineRangeSynched.Remove(range);
				segmentBarcodeIdsByPageLineRangeSynched.Add(new PageLineRange(range.Begin, newLastLine), segmentId);
			}
		}

		// Verify that the ranges are contiguous
		ranges = segmentBarcodeIdsByPageLineRangeSynched.Keys.Order().ToList();
		// index holds the line position the next range must start at, starting at 0. The guards
		// check that each range begins there and does not end before it begins.
		var index = 0;
		foreach (PageLineRange range in ranges)
		{
			var idx = lines.FindLineIndex(range.Begin);
			Guard.IsTrue(idx == index, "isExpectedIndex");
			var endIdx = lines.FindLineIndex(range.End);
			Guard.IsTrue(endIdx >= idx, "isEndValid");
			index = endIdx + 1;
		}

		// Update segment limits

		foreach (ITranscriptSegmentViewModel segment in segments)
		{
			int id = segment.Item.Limit.SegmentBarcodeId;
			// When no range has this id, FirstOrDefault returns a default pair, so the key is
			// default(PageLineRange).
			PageLineRange range = segmentBarcodeIdsByPageLineRangeSynched.FirstOrDefault(k => k.Value == id).Key;
			segment.PageLineRange = range;
			segment.Item.Limit.PageLineRange = range;
			if (range.IsEmpty)
			{
				segment.Item.Limit.StartTime = TimeSpan.Zero;
				segment.Item.Limit.StopTime = TimeSpan.Zero;
				continue;
			}

			// Every line inside the segment's range gets this segment's id written into its sync
			// info.
			foreach (ITranscriptLineViewModel l in lines.FindRange(range))
			{
				l.SyncInfo = l.SyncInfo.WithSegment(id, null);
			}
		}
	}

	private void AddProblems(TranscriptSyncProblem problem, string message,
		IReadOnlyList<ITranscriptLineViewModel> lines, List<ITranscriptSyncProblemViewModel> problems,
		Dictionary<PageLineRange, int>? segmentIdsByPageLineRange = null)
	{
		if (lines.Count == 0)
		{
			return;
		}

		// The problem range runs from the first line to the last line given.
		PageLineRange range = new(lines[0].Item.PageLine, lines[^1].Item.PageLine);
		AddProblems(problem, message, range, lines, problems, segmentIdsByPageLineRange);
	}

	private void AddProblems(TranscriptSyncProblem problem, string message, PageLineRange range,
		IReadOnlyList<ITranscriptLineViewModel> lines, List<ITranscriptSyncProblemViewModel> problems,
		Dictionary<PageLineRange, int>? segmentIdsByPageLineRange = null)
	{
		if (lines.Count == 0 || range.IsEmpty)
		{
			return;
		}

		// Lines are narrowed with FindRange only when their ends do not already match the range.
		if (lines[0].Item.PageLine != range.Begin || lines[^1].Item.PageLine != range.End)
		{
			lines = lines.FindRange(range);
		}

		ITranscriptSyncProblemViewModel p = CreateSyncProblemModel(problem, message, lines, range);

		problems.Add(p);

		// Only the exact range key is removed. The merge that follows can then join ranges of one
		// barcode id that the removed range kept apart.
		segmentIdsByPageLineRange?.Remove(range);
		if (segmentIdsByPageLineRange != null)
		{
			MergeAdjacentRanges(segmentIdsByPageLineRange);
		}
	}

	private async Task AssignProblems(List<ITranscriptSyncProblemViewModel> newProblems,
		IReadOnlyList<ITranscriptLineViewModel> lines)
	{
		// Problems are sorted by begin page/line. The dictionary snapshots each problem's lines
		// and throws if the same problem appears twice.
		newProblems.Sort((x, y) => x.Range.BeginPgLn.CompareTo(y.Range.BeginPgLn));
		Dictionary<ITranscriptSyncProblemViewModel, IReadOnlyList<ITranscriptLineViewModel>> linesByProblem = newProblems.ToDictionary(p => p, p => p.Lines);

		// Every line sync info change runs on the main thread dispatcher. All old problems are
		// removed before the new ones are added, so a problem from an earlier pass does not stay
		// on a line.
		await OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
		{
			// Assign problems
			foreach (ITranscriptLineViewModel line in lines)
			{
				if (line.SyncInfo.Problems.Count <= 0)
				{
					continue;
				}

				line.SyncInfo = line.SyncInfo.WithoutProblems();
			}
			foreach (KeyValuePair<ITranscriptSyncProblemViewModel, IReadOnlyList<ITranscriptLineViewModel>> kvp in linesByProblem)
			{
				foreach (ITranscriptLineViewModel line in kvp.Value)
				{
					line.SyncInfo = line.SyncInfo.WithProblems(
						line.SyncInfo.Problems
							.Append(kvp.Key)
							.ToReadOnly());
				}
			}
		});

		newProblems.Clear();
		// The list is rebuilt from the lines in line order, so it keeps only problems attached to
		// at least one of these lines. A problem that covers three lines is added three times
		// before the dedupe.
		foreach (ITranscriptLineViewModel line in lines)
		{
			if (line.SyncInfo.HasProblems)
			{
				newProblems.AddRange(line.SyncInfo.Problems);
			}
		}
		newProblems.Dedupe(); // This fixes any problems with overlapping line ranges
	}

	public async Task<DepositionSegment?> GetFirstSegment(Deposition deposition, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadContext repo)
	{
		if (transcriptLines.Count == 0)
		{
			return null;
		}

		// The first transcript line's VideoId is matched against each segment's SegmentBarcodeId.
		// The deposition's children are loaded before the search, and the matched segment's
		// children after it.
		var firstTranscriptVideoId = transcriptLines[0].VideoId;

		await deposition.LoadChildren(repo);
		var segment = deposition.Children.FirstOrDefault(s => s.Limit.SegmentBarcodeId == firstTranscriptVideoId);
		if (segment != null)
		{
			await segment.LoadChildren(repo);
		}

		return segment;
	}

	public async Task<DepositionSegment?> FindSegment(PageLine pageLine, Deposition deposition, IRepositoryReadContext repo)
	{
		PageLine pgLn = pageLine;
		return FindSegment(pgLn, await deposition.GetChildren(repo));
	}

	public DepositionSegment? FindSegment(PageLine pageLine, IReadOnlyList<DepositionSegment> segments)
	{
		// Returns null unless the case context can be held. The using block releases the context
		// on every return.
		if (!OblaRoContext.Case.TryHold(out ICaseContext? ctx))
		{
			return null;
		}

		using (ctx)
		{
			foreach (Deposition? deposition in segments.SelectDistinctToArray(s => s.Parent))
			{
				// Returns null at the first parent that is null, has no transcript lines, or lacks
				// the page line, without trying the remaining parents.
				if (deposition == null || !deposition.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> transcriptLines))
				{
					return null;
				}

				var lineIdx = transcriptLines.FindLineIndex(pageLine);
				if (lineIdx < 0)
				{
					return null;
				}

				TranscriptLine line = transcriptLines[lineIdx];
				// A segment matches when its parent is equivalent to this deposition and its
				// barcode id equals the line's VideoId. When nothing matches, the search moves on
				// to the next parent.
				DepositionSegment? segment = segments.FirstOrDefault(s =>
					s.Parent?.IsEquivalent(deposition) == true && s.Limit?.SegmentBarcodeId == line.VideoId);
				if (segment != null)
				{
					return segment;
				}
			}

			return null;
		}
	}

	public bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime)
	{
		// Both outputs are set first so they hold defined values on every false return.
		maxLineTime = TimeSpan.Zero;
		timeRange = TimeRange.Empty;

		if (!OblaRoContext.Case.TryHold(out ICaseContext? ctx))
		{
			return false;
		}

		using (ctx)
		{
			if (!deposition.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> transcriptLines))
			{
				return false;
			}

			var beginIdx = transcriptLines.FindLineIndex(pageLineRange.Begin);
			var endIdx = transcriptLines.FindLineIndex(pageLineRange.End);
			if (beginIdx < 0 || endIdx < 0)
			{
				return false;
			}

			DepositionSegment? segmentFirst = FindSegment(pageLineRange.Begin, deposition.Children.ReadOnly);
			DepositionSegment? segmentLast = FindSegment(pageLineRange.End, deposition.Children.ReadOnly);
			// The range must start and end in the same segment, compared by reference; two null
			// results count as the same.
			if (segmentFirst != segmentLast)
			{
				return false;
			}


			// Both ends are included in the loop. Example: line durations 2s, 5s and 3s give a
			// maxLineTime of 5s.
			for (var i = beginIdx; i <= endIdx; i++)
			{
				TimeSpan duration = transcriptLines[i].Duration;
				if (duration > maxLineTime)
				{
					maxLineTime = duration;
				}
			}

			// The range runs from the first line's video start to the last line's video stop.
			timeRange = new TimeRange(transcriptLines[beginIdx].VideoStartTime, transcriptLines[endIdx].VideoStopTime);
			return true;
		}
	}

	public async Task<TranscriptInfo?> GetTranscriptInfo(string firstName, string lastName, DateTime? date, string depoId, bool? isNonDepoTranscript,
		string transcriptPath, int? linesPerPage, ShowUserPrompt prompt)
	{
		// DateTime.MinValue counts as no date.
		if (date == DateTime.MinValue)
		{
			date = null;
		}

		// A name of "_" counts as missing, the same as a blank one.
		var hasFirstName = !string.IsNullOrWhiteSpace(firstName) && firstName != "_";
		var hasLastName = !string.IsNullOrWhiteSpace(lastName) && lastName != "_";
		var hasFirstAndLastName = hasFirstName && hasLastName;
		var hasDate = date.HasValue;

		// A non-deposition transcript needs only a last name. Any other transcript needs both
		// names.
		var hasNames = (isNonDepoTranscript == true && hasLastName) || (hasFirstName && hasLastName);

		// Whether a format was given is recorded before linesPerPage falls back to 25, because it
		// later decides CanEditFormat and saving.
		var hasFormat = linesPerPage.HasValue;
		linesPerPage ??= 25;

		var maxLineLength = 50;
		// Unless the prompt is Always, names that are already present are returned at once and
		// marked as not needing a save. The non-deposition form uses lastName as its name.
		if (prompt != ShowUserPrompt.Always && hasNames)
		{
			return isNonDepoTranscript == true
				? new TranscriptInfo(lastName, date, linesPerPage.Value, maxLineLength, false)
				: new TranscriptInfo(firstName, lastName, date, linesPerPage.Value, maxLineLength, false);
		}

		var path = Path.GetFileName(transcriptPath);

		GetDeponentNameAndDate(Path.GetFileNameWithoutExtension(path), date, out var fileFirstName, out var fileLastName,
			out var nonDepoTranscriptName, out var fileDate);

		// With no prompt, missing names and date are filled from the file name and the result is
		// marked for saving. This branch always builds the first/last-name form, whatever
		// isNonDepoTranscript holds.
		if (prompt == ShowUserPrompt.Never)
		{
			if (!hasFirstName)
			{
				firstName = fileFirstName!;
			}

			if (!hasLastName)
			{
				lastName = fileLastName!;
			}

			if (!hasDate)
			{
				date = fileDate;
			}

			return new TranscriptInfo(firstName, lastName, date, linesPerPage.Value, maxLineLength, true);
		}

		IEditTranscriptInfoViewModel vm = CreateEditTranscriptInfoDialog();
		vm.Path = path;
		vm.IsNonDepoTranscript = isNonDepoTranscript ?? false;
		vm.NonDepoTranscriptName = nonDepoTranscriptName ?? depoId;
		// File-derived names are used unless both names were given, and the passed values are used
		// when the file gives none.
		vm.DeponentFirstName = !hasFirstAndLastName ? fileFirstName ?? firstName : firstName;
		vm.DeponentLastName = !hasFirstAndLastName ? fileLastName ?? lastName : lastName;
		vm.Date = hasDate ? date : fileDate;
		vm.CanEditFormat = !hasFormat;
		vm.LinesPerPage = linesPerPage.Value;
		vm.MaxLineLength = maxLineLength;

		DialogResult result = await vm.ShowDialog();

		if (result != DialogResult.Yes)
		{
			return null;
		}

		// The result is saved for a non-deposition transcript, for any change to the date or
		// names, or when no format was given. Example: prompt Always, names Ann/Lee and no
		// linesPerPage give a save even when the dialog is left unchanged.
		var shouldSaveChanges = vm.IsNonDepoTranscript
			|| vm.Date != date || vm.DeponentFirstName != firstName || vm.DeponentLastName != lastName || !hasFormat;

		return vm.IsNonDepoTranscript
			? new TranscriptInfo(vm.NonDepoTranscriptName, vm.Date, vm.LinesPerPage, vm.MaxLineLength, shouldSaveChanges)
			: new TranscriptInfo(vm.DeponentFirstName, vm.DeponentLastName, vm.Date, vm.LinesPerPage, vm.MaxLineLength,
				shouldSaveChanges);
	}

	/// <summary>
	/// Each explicit member calls the class method of the same name. An explicit implementation
	/// cannot be called by its simple name, so these calls do not recurse.
	/// </summary>
	bool ITranscriptToolkit.TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix)
	{
		return TryParsePrefixAndText(transcriptLine, out prefix, out textWithoutPrefix);
	}

	bool ITranscriptToolkit.TryParseSeconds(string time, out TimeSpan t)
	{
		return TryParseSeconds(time, out t);
	}

	Task<string> ITranscriptToolkit.GetFirstAvailableName(string name, IRepositoryReadContext repo)
	{
		return GetFirstAvailableName(name, repo);
	}

	string ITranscriptToolkit.GetLastFirstInitials(string name, string afterEach, bool isLastNameFirst)
	{
		return GetLastFirstInitials(name, afterEach, isLastNameFirst);
	}

	string ITranscriptToolkit.GetFirstInitialLastName(string name, bool isLastNameFirst)
	{
		return GetFirstInitialLastName(name, isLastNameFirst);
	}

	string[] ITranscriptToolkit.SplitToFirstLastName(string name, bool isLastNameFirst)
	{
		return SplitToFirstLastName(name, isLastNameFirst);
	}

	string ITranscriptToolkit.JoinName(string firstName, string lastName, bool lastBeforeFirst)
	{
		return JoinName(firstName, lastName, lastBeforeFirst);
	}

	bool ITranscriptToolkit.TryParseTranscriptDate(string str, out DateTime date)
	{
		return TryParseTranscriptDate(str, out date);
	}

	bool ITranscriptToolkit.TryParseTranscriptDate(string str, out DateTime date, out bool hasTime, out bool hasDate)
	{
		return TryParseTranscriptDate(str, out date, out hasTime, out hasDate);
	}
}
