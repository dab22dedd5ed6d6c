/*
 * Rebuilds designation scripts from an ordered list of wizard lines, then orders those lines for
 * display. CreateTreeItemsWithSources reads the lines as a stream. Script, deposition and
 * highlighter lines set a shared context, and each later designation line inherits it. Each
 * designation's page-line range is split across deposition segments into candidates. These are
 * matched against the script's existing scenes in passes from strictest to loosest, and unmatched
 * ones get new scenes. The results replace each script's children with fresh barcode IDs, and
 * SortLines turns that build into header and designation lines in scene order.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Transcripts;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Result of a build: the scripts whose children were rebuilt, a map from each new scene back to
/// the line that produced it, and the lines left without a scene, kept in input order.
/// </summary>
public sealed class DesignationTreeBuild
{
	public DesignationTreeBuild(IReadOnlyArray<DesignationScript> scripts, IReadOnlyDictionary<ISceneRecord, IDesignationsWizardLineViewModel> sourceLines, IReadOnlyArray<IDesignationsWizardLineViewModel> unplacedLines)
	{
		Scripts = scripts;
		SourceLines = sourceLines;
		UnplacedLines = unplacedLines;
	}

	public IReadOnlyArray<DesignationScript> Scripts { get; }
	public IReadOnlyDictionary<ISceneRecord, IDesignationsWizardLineViewModel> SourceLines { get; }
	public IReadOnlyArray<IDesignationsWizardLineViewModel> UnplacedLines { get; }
}

public static class DesignationWizardHelperExtensions
{
	/// <summary>
	/// Criteria for pairing a candidate with an existing scene. None has no criterion, so
	/// FindCandidateMatch returns no match for it.
	/// </summary>
	private enum TreeItemMatchLevel
	{
		None,
		PageLineEnd,
		PageLineBegin,
		PageLineRange,
		HighlighterAndPageLineRange,
		Reference,
	}

	/// <summary>
	/// Mutable context that is overwritten as the lines are walked. One instance is shared by every
	/// candidate, so later code reads only Tree through it.
	/// </summary>
	private class TreeCreationParameters
	{
		public IDesignationsTreeViewModel Tree = null!;
		public IDesignationsWizardLineViewModel Line = null!;
		public DesignationScript Script = null!;
		public Deposition Deposition = null!;
		public Highlighter Highlighter = null!;
	}

	private class TreeItemCandidate
	{
		/// <summary>
		/// Copies line, script, deposition and highlighter out of the shared context now, because
		/// that context changes with later lines. existingScenes is the list shared by every
		/// candidate of the same script.
		/// </summary>
		public TreeItemCandidate(TreeCreationParameters param, PageLineRange range, List<DesignationScene> existingScenes)
		{
			CreationParameters = param;
			Line = param.Line;
			Script = param.Script;
			Deposition = param.Deposition;
			Highlighter = param.Highlighter;
			MatchableScenes = existingScenes;
			MatchedAtLevel = TreeItemMatchLevel.None;
			Range = range;
#pragma warning disable S4158
			Guard.IsNotNull(Line, nameof(Line));
			Guard.IsNotNull(Script, nameof(Script));
			Guard.IsNotNull(Deposition, nameof(Deposition));
			Guard.IsNotNull(Highlighter, nameof(Highlighter));
			Guard.IsNotNull(MatchableScenes, nameof(MatchableScenes));
#pragma warning restore S4158
		}
		public TreeCreationParameters CreationParameters;
		public readonly IDesignationsWizardLineViewModel Line;
		public readonly PageLineRange Range;
		public readonly DesignationScript Script;
		public readonly Deposition Deposition;
		public Highlighter Highlighter;
		public DesignationScene? Scene;
		public Designation? Designation;
		public TreeItemMatchLevel? MatchedAtLevel;
		public readonly List<DesignationScene> MatchableScenes;
	}

	/// <summary>
	/// Returns only the scripts of a full build.
	/// </summary>
	public static async Task<IReadOnlyArray<DesignationScript>> CreateTreeItems(this IDesignationsTreeViewModel tree, IReadOnlyArray<IDesignationsWizardLineViewModel> lines, IRepositoryReadContext repo)
	{
		DesignationTreeBuild build = await tree.CreateTreeItemsWithSources(lines, repo);
		return build.Scripts;
	}

	public static async Task<DesignationTreeBuild> CreateTreeItemsWithSources(this IDesignationsTreeViewModel tree, IReadOnlyArray<IDesignationsWizardLineViewModel> lines, IRepositoryReadContext repo)
	{
		var param = new TreeCreationParameters
		{
			Tree = tree,
			Highlighter = tree.TranscriptToolkit.DefaultHighlighter
		};

		var candidates = new List<TreeItemCandidate>();
		// Reference equality keeps distinct line view models apart even if they would compare
		// equal.
		var unplaced = new HashSet<IDesignationsWizardLineViewModel>(ReferenceEqualityComparer.Instance);

		List<DesignationScene>? existingScenes = null;
		DesignationScript? script = null;
		foreach (IDesignationsWizardLineViewModel line in lines)
		{
			param.Line = line;
			// Header lines only update param. A designation line is unplaced when no script or
			// deposition line came before it, or when it has no limit.
			if (!ProcessNonDesignation(param))
			{
				if (param.Script is null || param.Deposition is null || param.Highlighter is null || line.Designation?.Limit is null)
				{
					unplaced.Add(line);
				}
				else
				{
					// Cache existing scenes per script to avoid repeated enumeration
					if (param.Script != script)
					{
						script = param.Script;
						// Takes a copy of the script's current children, one list per run of lines
						// under the same script. Because candidates share it, a scene claimed by
						// one candidate is no longer offered to the rest.
						existingScenes = [.. script.Children.ReadOnly];
					}

					var found = await CreateCandidates(param, existingScenes!, repo);
					// CreateCandidates returns an empty list when the range cannot be split across
					// segments.
					if (found.Count == 0)
					{
						unplaced.Add(line);
					}

					candidates.AddRange(found);
				}
			}
		}

		// Passes run strictest first, so a close match claims its scene before a looser criterion
		// can give that scene to another candidate. The loop stops after the first pass in which
		// every candidate already has a scene.
		var levels = new[]
		{
			TreeItemMatchLevel.HighlighterAndPageLineRange,
			TreeItemMatchLevel.PageLineRange,
			TreeItemMatchLevel.PageLineBegin,
			TreeItemMatchLevel.PageLineEnd,
		};

		foreach (TreeItemMatchLevel level in levels)
		{
			bool anyUnmatched = false;
			foreach (TreeItemCandidate candidate in candidates)
			{
				if (!await ProcessDesignation(candidate, level, createIfNoMatch: false, repo))
				{
					anyUnmatched = true;
				}
			}

			if (!anyUnmatched)
			{
				break;
			}
		}

		// Candidates still without a scene get a fresh one, since level None finds no match.
		// Creation can still fail when no segment or time range is found.
		foreach (TreeItemCandidate candidate in candidates)
		{
			await ProcessDesignation(candidate, TreeItemMatchLevel.None, createIfNoMatch: true, repo);
		}

		// Assign barcodes and commit scenes into scripts, with barcode IDs
		// starting at 1 per script.
		var orderedScripts = new List<DesignationScript>();
		var sourceLines = new Dictionary<ISceneRecord, IDesignationsWizardLineViewModel>(ReferenceEqualityComparer.Instance);
		script = null;
		int barcodeId = 1;
		// Scenes are committed in candidate order. A script's children are cleared and numbering
		// restarts whenever the script differs from the previous candidate's. Example: three
		// candidates on script A, then two on B, gives A barcodes 1, 2, 3 and B barcodes 1, 2.
		foreach (TreeItemCandidate candidate in candidates)
		{
			DesignationScene? scene = candidate.Scene;
			if (scene is null)
			{
				// A line counts as unplaced if any one of its ranges got no scene, even when its
				// other ranges were placed and appear in sourceLines.
				unplaced.Add(candidate.Line);
				continue;
			}

			if (candidate.Script != script)
			{
				script = candidate.Script;
				script.Children.Clear();
				orderedScripts.Add(script);
				barcodeId = 1;
			}

			scene.BarcodeId = barcodeId++;
			script.Children.Add(scene);
			sourceLines[scene] = candidate.Line;
		}

		foreach (DesignationScript s in orderedScripts)
		{
			s.Children.ReassignDisplayOrder();
		}

		// Filtering the original lines keeps unplaced lines in their input order.
		return new DesignationTreeBuild(
			orderedScripts.AsReadOnlyArray(),
			sourceLines,
			lines.Where(l => unplaced.Contains(l)).ToArray().AsReadOnlyArray());
	}

	/// <summary>
	/// Builds the display order from a finished build. Emit appends a line and drops it from the
	/// remaining pool, so each existing header line is picked up at most once.
	/// </summary>
	public static List<IDesignationsWizardLineViewModel> SortLines(
		DesignationTreeBuild build,
		IReadOnlyArray<IDesignationsWizardLineViewModel> allLines,
		IReadOnlyDictionary<IScriptRecord, List<Deposition>>? deposByScript,
		bool byHighlighter,
		bool byPageLine,
		IReadOnlyArray<Highlighter> highlighters,
		Func<Deposition, IDesignationsWizardLineViewModel> createDepositionLine,
		Func<Highlighter, IDesignationsWizardLineViewModel> createHighlighterLine)
	{
		var lines = allLines.ToList();
		var sortedLines = new List<IDesignationsWizardLineViewModel>();
		var emitted    = new HashSet<IDesignationsWizardLineViewModel>(ReferenceEqualityComparer.Instance);

		void Emit(IDesignationsWizardLineViewModel line)
		{
			sortedLines.Add(line);
			emitted.Add(line);
			lines.Remove(line);
		}

		foreach (DesignationScript script in build.Scripts)
		{
			// A script without an entry, or a null map, sorts its scenes against an empty
			// deposition list.
			List<Deposition> scriptDepos = deposByScript is not null && deposByScript.TryGetValue(script, out var depos) ? depos : [];
			var orderedScenes = script.Children
				.OfType<ISceneRecord>()
				.OrderBy(scriptDepos, byHighlighter, byPageLine)
				.ToReadOnly();

			// Script source line
			var scriptLine = lines.FirstOrDefault(l => l.IsScript && l.ScriptRecord?.Id == script.Id);
			if (scriptLine is not null) Emit(scriptLine);

			string lastDepoId  = string.Empty;
			int    lastHlId    = 0;

			foreach (ISceneRecord scene in orderedScenes)
			{
				// Skips scenes that no line produced, and lines already emitted.
				if (!build.SourceLines.TryGetValue(scene, out var sourceLine) || emitted.Contains(sourceLine))
				{
					continue;
				}

				var designation = scene.Attachment as Designation;
				if (designation is null) continue;

				var limit = designation.Limit;
				if (limit is null) continue;

				var depo = designation.Parent?.Parent;
				if (depo is null) continue;

				// Deposition source line
				if (depo.Id != lastDepoId)
				{
					// Reuses the deposition line from the input if one is left, otherwise asks the
					// caller to create one.
					var depoLine = lines.FirstOrDefault(l => l.IsDeposition && l.Deposition?.Id == depo.Id) ?? createDepositionLine(depo);
					Emit(depoLine);
					lastDepoId = depo.Id;
				}

				// Highlighter source line
				if (limit.HighlighterId != lastHlId)
				{
					// A header is written only when the highlighter ID changes, even across
					// depositions. Example: scenes A/1, A/2, B/2 emit script, A, hl1, d1, hl2, d2,
					// B, d3.
					var hlLine = lines.FirstOrDefault(l => l.IsHighlighter && l.Highlighter?.Id == limit.HighlighterId)
						?? highlighters.FirstOrDefault(h => h.Id == limit.HighlighterId) switch
						{
							Highlighter h => createHighlighterLine(h),
							_             => null
						};
					// With an unknown highlighter the designation line is not emitted here; it
					// stays in the pool and is appended at the end.
					if (hlLine is null) continue;
					Emit(hlLine);
					lastHlId = limit.HighlighterId;
				}

				// Designation source line
				Emit(sourceLine);
			}
		}

		// Append any remaining designation lines not yet emitted (unplaced ones).
		sortedLines.AddRange(lines.Where(l => l.IsDesignation));
		// Script, deposition and highlighter lines that were never emitted are left out of the
		// result.
		return sortedLines;
	}

	/// <summary>
	/// Returns false only for designation lines. Header lines update the context, and lines of no
	/// known kind are skipped by returning true.
	/// </summary>
	private static bool ProcessNonDesignation(TreeCreationParameters param)
	{
		if (param.Line.IsScript)
		{
			param.Script = param.Line.ScriptRecord!;
			return true;
		}

		if (param.Line.IsDeposition)
		{
			param.Deposition = param.Line.Deposition!;
			param.Deposition.TryGetTranscriptLines(out var lines);
			return true;
		}

		if (param.Line.IsHighlighter)
		{
			param.Highlighter = param.Line.Highlighter!;
			return true;
		}

		return !param.Line.IsDesignation;
	}

	/// <summary>
	/// Gives a candidate a new scene and designation, optionally seeded from a matching existing
	/// scene. Returns false when no match exists and creation is off, or when segment or time
	/// lookup fails.
	/// </summary>
	private static async Task<bool> ProcessDesignation(
		TreeItemCandidate candidate,
		TreeItemMatchLevel level,
		bool createIfNoMatch,
		IRepositoryReadContext repo)
	{
		// An already placed candidate reports success, so later passes leave it alone.
		if (candidate.Scene is not null)
		{
			return true;
		}

		DesignationScene? match = FindCandidateMatch(candidate, level);
		if (match is null && !createIfNoMatch)
		{
			return false;
		}

		PageLineRange range = candidate.Range;
		// The segment holding the range's first page line becomes the new designation's parent.
		var found = await candidate.CreationParameters.Tree.TranscriptToolkit.FindSegment(range.Begin, candidate.Deposition, repo);
		if (found?.Limit is null || candidate.Highlighter is null)
		{
			return false;
		}

		var scene = candidate.Script.CreateChild();
		var designation = found.CreateChild();
		if (match is not null)
		{
			// The scene, designation, limit and child items are copied from the match, so tuning
			// and settings carry over.
			match.CopyTo(scene, true, true);
			var matchedDesignation = (Designation?)match.Attachment;
			if (matchedDesignation is not null)
			{
				matchedDesignation.CopyTo(designation, true, true);
				// CopyTo leaves the range behind: the copy takes the matched designation's, tuning and all.
				designation.Limit = matchedDesignation.Limit?.Clone(true, true);
			}

			if (matchedDesignation?.HasChildren == true)
			{
				var toAdd = matchedDesignation.Children.SelectToArray(c => c.Clone(true, true)).AsReadOnlyArray();
				designation.Children.SetItems(toAdd);
			}
		}

		designation.Limit ??= designation.CreateLimit();

		designation.Parent = found;
		scene.Attachment = designation;
		// On failure the candidate keeps no scene and is treated as unmatched.
		if (!candidate.CreationParameters.Tree.TranscriptToolkit.TryGetTimeRange(candidate.Deposition, range, out var timeRange, out var duration))
		{
			return false;
		}

		if (MediaRecord.IsTranscriptSynced(found))
		{
			// Constrain timeRange to the span of the segment
			TimeRange limitRange = found.Limit.TimeRange;
			// Shifts the segment span to start at zero. Example: a segment from 10:00 to 15:00
			// gives 0:00–5:00, so a begin of 6:00 is clamped to 5:00.
			TimeRange offsetRange = limitRange.Offset(found.Limit.TimeRange.Begin.Negate());
			TimeSpan begin = timeRange.Begin.Constrain(offsetRange);
			TimeSpan end = timeRange.End.Constrain(offsetRange);
			timeRange = new TimeRange(begin, end);
		}

		ILimit limit = designation.Limit;
		// A copied tuning flag survives only if that page-line boundary equals the new range;
		// otherwise the computed time replaces it.
		if (limit.FirstPageLine != range.Begin)
		{
			limit.IsStartTuned = false;
		}

		if (limit.LastPageLine != range.End)
		{
			limit.IsStopTuned = false;
		}

		if (!limit.IsStartTuned)
		{
			limit.SetBeginTime(timeRange.Begin);
		}

		if (!limit.IsStopTuned)
		{
			limit.SetEndTime(timeRange.End);
		}

		designation.CorrectTimeRangeIfInvalid();
		limit.SegmentBarcodeId = found.Limit.SegmentBarcodeId;
		limit.FirstPageLine = range.Begin;
		limit.LastPageLine = range.End;
		limit.HighlighterId = candidate.Highlighter.Id;
		// When SetMaxLineTime reports false, the duration from TryGetTimeRange is used instead.
		if (!designation.SetMaxLineTime())
		{
			limit.MaxLineTime = duration.TotalSeconds;
		}

		designation.SetDefaultName();
		candidate.Scene = scene;
		candidate.Designation = designation;
		if (match is not null)
		{
			candidate.MatchedAtLevel = level;
			// Removes the scene from the shared per-script list so no other candidate can match
			// it.
			candidate.MatchableScenes.Remove(match);
		}

		return true;
	}

	/// <summary>
	/// Splits the designation's whole page-line range into one candidate per segment piece, all
	/// sharing the script's existing-scene list.
	/// </summary>
	private static async Task<List<TreeItemCandidate>> CreateCandidates(TreeCreationParameters param, List<DesignationScene> existingScenes, IRepositoryReadContext repo)
	{
		PageLineRange totalRange = param.Line.Designation!.Limit!.PageLineRange;
		DepositionSegment? beginSegment = await param.Tree.TranscriptToolkit.FindSegment(totalRange.Begin, param.Deposition, repo);
		DepositionSegment? endSegment = await param.Tree.TranscriptToolkit.FindSegment(totalRange.End, param.Deposition, repo);
		// When no segment is found for the last page line, the lookup is tried once more after
		// Guard.Break.
		if (endSegment is null)
		{
			Guard.Break();
			endSegment = await param.Tree.TranscriptToolkit.FindSegment(totalRange.End, param.Deposition, repo);
		}

		if (!DesignationSegmentSplit.TrySplit(totalRange, beginSegment, endSegment, param.Deposition.Children.ReadOnly, out IReadOnlyArray<PageLineRange> ranges, out _))
		{
			return [];
		}

		var list = new List<TreeItemCandidate>();
		foreach (PageLineRange range in ranges)
		{
			list.Add(new TreeItemCandidate(param, range, existingScenes));
		}

		return list;
	}

	/// <summary>
	/// Returns the first scene in list order that meets the level's criterion, compared against
	/// this candidate's split range rather than the line's whole range.
	/// </summary>
	private static DesignationScene? FindCandidateMatch(TreeItemCandidate candidate, TreeItemMatchLevel level)
	{
		List<DesignationScene>? scenes = candidate.MatchableScenes;
		if (scenes is null || scenes.Count == 0)
			return null;

		return level switch
		{
			TreeItemMatchLevel.PageLineBegin             => scenes.FirstOrDefault(s => s.Attachment is Designation d && d.Limit is not null && d.Limit.FirstPageLine == candidate.Range.Begin),
			TreeItemMatchLevel.PageLineRange             => scenes.FirstOrDefault(s => s.Attachment is Designation d && d.Limit?.PageLineRange.IsEquivalent(candidate.Range) == true),
			TreeItemMatchLevel.HighlighterAndPageLineRange => scenes.FirstOrDefault(s => s.Attachment is Designation d && d.Limit is not null && d.Limit.HighlighterId == candidate.Highlighter?.Id && d.Limit.PageLineRange.IsEquivalent(candidate.Range)),
			TreeItemMatchLevel.Reference                 => scenes.FirstOrDefault(s => ReferenceEquals(s.Attachment as Designation, candidate.Line?.Designation)),
			TreeItemMatchLevel.PageLineEnd               => scenes.FirstOrDefault(s => s.Attachment is Designation d && d.Limit is not null && d.Limit.LastPageLine == candidate.Range.End),
			_                                            => null,
		};
	}
}
