/*
 * Builds printable reports from case records, according to the report settings held by the shared
 * report context. The public Create opens one repository read context, and every record load for
 * the run goes through it. It then dispatches on the settings type to the objection, designation
 * or transcript builders. Notebooks are walked recursively down to their script or deposition
 * attachments. Combined settings run each contained setting in turn and concatenate the results.
 * Each script report also gets per-highlighter duration summaries, and transcript reports mark
 * every transcript line with the highlighters whose designations cover it.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Data;

namespace OblaRo.Reporting;

public class ReportFactory : IReportFactory
{
	public ReportFactory(IReportContext reportContext)
	{
		ReportContext = reportContext;
	}

	/// <summary>
	/// Only direct script records count, plus depositions for transcript settings; a notebook alone
	/// gives false, and combined or any other settings type always gives false.
	/// </summary>
	public bool HasValidRecords(IReadOnlyArray<IRecord> records)
	{
		switch (Settings)
		{
			case DesignationReportSettings:
			case ObjectionReportSettings:
				return records.OfType<IScriptRecord>().Any();
			case TranscriptReportSettings:
				return records.OfType<IScriptRecord>().Any() || records.OfType<Deposition>().Any();
		}

		return false;
	}

	public Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records)
	{
		// Every report in one call, including all parts of a combined setting, is built inside
		// this single Read callback, so they share one repository context.
		return ReportContext.Repository.Read(r => Create(records, Settings, r));
	}

	private async Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records, ReportTypeSettings settings, IRepositoryReadContext repo)
	{
		switch (settings)
		{
			case DesignationReportSettings designationReportSettings:
				return await CreateDesignationReports(records, designationReportSettings, repo);
			case TranscriptReportSettings transcriptReportSettings:
				return await CreateTranscriptReports(records, transcriptReportSettings, repo);
			case ObjectionReportSettings objectionReportSettings:
				return await CreateObjectionReports(records, objectionReportSettings, repo);
			// Sub-settings run in their listed order, each awaited before the next. A nested
			// combined setting recurses here, so the output is a flat list in depth-first order.
			case CombinedReportSettings combinedReportSettings:
				List<Report> combined = [];

				foreach (var s in combinedReportSettings.Reports)
				{
					combined.AddRange(await Create(records, s, repo));
				}

				return combined.AsReadOnlyArray();
			default: throw new InvalidOperationException("Unknown report type: " + Settings?.GetType());
		}
	}

	private async Task<IReadOnlyArray<ObjectionReport>> CreateObjectionReports(
		IReadOnlyArray<ICaseRecord> records,
		ObjectionReportSettings settings,
		IRepositoryReadContext repo)
	{
		List<ObjectionReport> reports = [];

		// Records that are neither scripts nor notebooks fall through the switch and add nothing.
		foreach (var record in records)
		{
			switch (record)
			{
				case IScriptRecord script:
					reports.Add(await CreateObjectionReport(script, settings, repo));
					break;
				case Notebook notebook:
					reports.AddRange(await CreateObjectionReports(notebook, settings, repo));
					break;
			}
		}

		return reports.WhereNotNull().ToReadOnly();
	}

	private async Task<IReadOnlyArray<TranscriptReport>> CreateTranscriptReports(
		IReadOnlyArray<ICaseRecord> records,
		TranscriptReportSettings settings,
		IRepositoryReadContext repo)
	{
		List<TranscriptReport> reports = [];

		foreach (var record in records)
		{
			switch (record)
			{
				case IScriptRecord script:
					{
						reports.Add(await CreateTranscriptReport(script, settings, repo));
					}
					break;
				// A deposition with no transcript lines makes the overload return null, so it is
				// skipped rather than added.
				case Deposition deposition:
					{
						var report = CreateTranscriptReport(deposition, settings);

						if (report is not null)
						{
							reports.Add(report);
						}
					}
					break;
				case Notebook notebook:
					reports.AddRange(await CreateTranscriptReports(notebook, settings, repo));
					break;
			}
		}

		return reports.WhereNotNull().ToReadOnly();
	}

	private async Task<IReadOnlyArray<DesignationReport>> CreateDesignationReports(
		IReadOnlyArray<ICaseRecord> records,
		DesignationReportSettings settings,
		IRepositoryReadContext repo)
	{
		List<DesignationReport> reports = [];

		foreach (var record in records)
		{
			switch (record)
			{
				case IScriptRecord script:
					reports.Add(await CreateDesignationReport(script, settings, repo));
					break;
				case Notebook notebook:
					reports.AddRange(await CreateDesignationReports(notebook, settings, repo));
					break;
			}
		}

		return reports.WhereNotNull().ToReadOnly();
	}


	private async Task<ObjectionReport> CreateObjectionReport(
		IScriptRecord script,
		ObjectionReportSettings settings,
		IRepositoryReadContext repo)
	{
		// The children must be loaded before the cast to IParentRecord reads Children below.
		// Cast<ISceneRecord> throws if any loaded child is not a scene record.
		await script.LoadChildren(repo);

		// The suffix is appended before sanitizing, so invalid filename characters anywhere in the
		// combined name become '_'.
		string filenameWithoutExtension = ReportContext.Settings.FilenameFormat.GetFilenameWithoutExtension(script) + " Objection Report";
		bool hasName = !string.IsNullOrWhiteSpace(script.Name);

		ReportCoverPageOptions coverPage = new()
		{
			Title = hasName ? script.Name : script.Id,
			Id = script.Id,
		};

		ObjectionReport report = new(ReportContext.Paths)
		{
			FilenameWithoutExtension = PathHelper.SanitizeFilename(filenameWithoutExtension, '_'),
			CoverPage = coverPage,
			PageHeader = hasName ? (script.Id + " - " + script.Name) : script.Id,
			Script = script,
			DesignationArrangement = settings.DesignationArrangement,
			MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness,
		};

		report.Columns.AddRange(settings.Columns);

		var elements = await ObjectionReportHelper.CreateRootElements(script, settings.Columns, settings.DesignationArrangement, ReportContext.TranscriptToolkit.Highlighters, ReportContext.Repository, ReportContext.TranscriptToolkit);

		report.Elements.AddRange(elements);

		// create highlighter summaries
		var designations = ((IParentRecord)script).Children.Cast<ISceneRecord>()
			.Where(c => c.Attachment is Designation)
			.Select(c => (Designation)c.Attachment!)
			.ToReadOnly();

		var highlighters = ReportContext.TranscriptToolkit.Highlighters;
		// Durations are summed per highlighter id. For example, designations on ids 2, 2 and 5
		// lasting 10, 20 and 5 give {2: 30, 5: 5}. A designation without a Limit is summed under
		// the default id.
		var durations = designations.GroupBy(d => (d.Limit?.HighlighterId).GetValueOrDefault())
			.OrderBy(i => i.Key)
			.ToDictionary(g => g.Key, g => g.Sum(d => d.Duration));

		// The summary index is the position of the id among the sorted ids that actually have
		// designations. With keys [2, 5], highlighter 5 gets index 1, whatever its place in the
		// toolkit list.
		var hKeys = durations.Keys.OrderBy(i => i).ToArray();

		foreach (var pair in durations)
		{
			var highlighter = highlighters.FirstOrDefault(i => i.Id == pair.Key);

			// Ids with no matching toolkit highlighter, including the default-id bucket when no
			// highlighter has it, get no summary entry.
			if (highlighter is not null)
			{
				report.Highlighters.Add(new(highlighter, pair.Value, hKeys.IndexOf(highlighter.Id)));
			}
		}

		return report;
	}

	private async Task<DesignationReport> CreateDesignationReport(
		IScriptRecord script,
		DesignationReportSettings settings,
		IRepositoryReadContext repo)
	{
		await script.LoadChildren(repo);

		bool hasName = !string.IsNullOrWhiteSpace(script.Name);

		ReportCoverPageOptions? coverPage = null;

		// With IncludeCoverPage off, CoverPage stays null. When the date is included, it is the
		// local current date at build time.
		if (settings.IncludeCoverPage)
		{
			coverPage = new()
			{
				Id = script.Id,
				Title = hasName ? script.Name : script.Id,
				Subtitle = settings.CoverSubtitle,
				Date = settings.IncludeDateOnCover ? DateTime.Now.ToString("yyyy-MM-dd") : null
			};
		}

		DesignationReport report = new(ReportContext.Paths)
		{
			FilenameWithoutExtension = ReportContext.Settings.FilenameFormat.GetFilenameWithoutExtension(script),
			CoverPage = coverPage,
			Style = settings.Style,
			PageHeader = hasName ? (script.Id + " - " + script.Name) : script.Id,
			ShowEditedLineLabels = settings.ShowEditedLineLabels,
			ShowOnlyPageLines = settings.ShowOnlyPageLines,
			PrintColorKey = settings.PrintColorKey,
			Script = script,
			MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness,
		};

		var designationScenes = ((IParentRecord)script).Children.Cast<ISceneRecord>().Where(c => c.Attachment is Designation).ToReadOnly();
		// Only attachments that are designations remain, so each entry here corresponds to one
		// scene in designationScenes.
		var designations = designationScenes.SelectToReadOnlyWhereNotNull(c => (Designation?)c.Attachment);

		// The designations' children are loaded through the same read context before scenes and
		// linked media are built from the designations.
		await repo.LoadChildren(designations);

		bool includeLinks = settings.IncludeLinks;

		foreach (var d in designationScenes)
		{
			report.Scenes.Add(await DesignationReportScene.Create(d, includeLinks, ReportContext));
		}

		// Each deposition is reached as the grandparent of a designation. Designations without one
		// are dropped, and equivalent depositions are listed once.
		var depositions = designations
			.Select(d => d.Parent?.Parent)
			.WhereNotNull()
			.DistinctByEquivalence()
			.Select(d => new DesignationReportDeposition(d))
			.ToReadOnly();

		report.Depositions.AddRange(depositions);

		// create highlighter summaries
		var highlighters = ReportContext.TranscriptToolkit.Highlighters;
		// Designations without a Limit are counted under the id type's default value, which
		// shows in the summary only if a highlighter has that id.
		var durations = designations.GroupBy(d => (d.Limit?.HighlighterId).GetValueOrDefault())
			.OrderBy(g => g.Key)
			.ToDictionary(g => g.Key, g => g.Sum(d => d.Duration));

		foreach (var pair in durations)
		{
			var highlighter = highlighters.FirstOrDefault(i => i.Id == pair.Key);

			if (highlighter is not null)
			{
				// Unlike the objection and transcript reports, this index is the highlighter's
				// position in the full toolkit list, so it stays the same whichever highlighters
				// are in use.
				var index = ReadOnlyArray.IndexOf(highlighters, highlighter);
				report.Highlighters.Add(new(highlighter, pair.Value, index));
			}
		}

		if (includeLinks)
		{
			report.LinkedMedia.AddRange(CollectLinkedMedia(designations));
		}

		return report;
	}

	/// <summary>
	/// Maps every attachment on the designations' children to its top-level media: documents and
	/// audiovisuals as they are, pages and segments through their parent, and clips and treatment
	/// annotations through FindL1Media. Attachments of any other type are ignored. The result has
	/// no nulls or equivalent duplicates and is sorted by barcode. Because media is a deferred
	/// query, each OfType enumerates the designations' children again.
	/// </summary>
	public static IReadOnlyArray<IL1Media> CollectLinkedMedia(IEnumerable<Designation> designations)
	{
		var media = designations.SelectMany(d => d.Children.Select(c => c.Attachment).WhereNotNull());

		var documents = media.OfType<Document>();
		var pages = media.OfType<Page>();
		var annotations = media.OfType<Treatment>().SelectMany(t => t.SharedAnnotations);
		var audiovisuals = media.OfType<Audiovisual>();
		var audiovisualSegments = media.OfType<AudiovisualSegment>();
		var clips = media.OfType<Clip>();

		return documents.Concat(pages.Select(p => p.Parent))
			.Concat(annotations.Select(t => t.FindL1Media()))
			.Concat(audiovisuals)
			.Concat(audiovisualSegments.Select(s => s.Parent))
			.Concat(clips.Select(c => c.FindL1Media()))
			.WhereNotNull()
			.DistinctByEquivalence()
			.OrderBy(m => m, RecordComparison.GetComparer(MediaSortField.Barcode))
			.ToReadOnly<IL1Media>();
	}

	private async Task<TranscriptReport> CreateTranscriptReport(
		IScriptRecord script,
		TranscriptReportSettings settings,
		IRepositoryReadContext repo)
	{
		// The script's children come from the repository here. This filename comes from the
		// transcript settings' FilenameFormat, not the context settings used by the other report
		// types.
		var l2 = await ((IL1Media)script).GetChildren(repo);
		var filenameWithoutExtension = settings.FilenameFormat.GetFilenameWithoutExtension(script);
		var filename = GetReportFilenameWithoutExtension(filenameWithoutExtension, settings);

		bool hasName = !string.IsNullOrWhiteSpace(script.Name);

		ReportCoverPageOptions? coverPage = null;

		if (settings.IncludeCoverPage)
		{
			coverPage = new()
			{
				Id = script.Id,
				Title = hasName ? script.Name : script.Id,
				Subtitle = settings.CoverSubtitle,
				Date = settings.IncludeDateOnCover ? DateTime.Now.ToString("yyyy-MM-dd") : null
			};
		}

		TranscriptReport report = new(ReportContext.Paths)
		{
			FilenameWithoutExtension = PathHelper.SanitizeFilename(filename, '_'),
			CoverPage = coverPage,
			Style = settings.Style,
			HighlightDesignationText = settings.HighlightTranscriptText,
			MinHighlightLightness = settings.MinHighlightLightness,
			IsFirstPageFull = settings.IsFirstPageFull,
			PrintColorKey = settings.PrintColorKey,
			ReportType = settings.ReportType,
			DesignationOverlapPriority = settings.DesignationOverlapPriority,
			MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness,
		};

		// Cast<ISceneRecord> throws if a child is not a scene record. Children without a
		// designation attachment are filtered out.
		var designationScenes = l2.Cast<ISceneRecord>().Where(c => c.Attachment is Designation).ToReadOnly();
		var designations = designationScenes.SelectToReadOnlyWhereNotNull(c => (Designation?)c.Attachment);
		var depositions = designations
			.Select(d => d.Parent?.Parent)
			.WhereNotNull()
			.DistinctByEquivalence()
			.ToReadOnly();

		var highlighters = ReportContext.TranscriptToolkit.Highlighters;
		var durations = designations.GroupBy(d => (d.Limit?.HighlighterId).GetValueOrDefault())
			.OrderBy(i => i.Key)
			.ToDictionary(g => g.Key, g => g.Sum(d => d.Duration));

		// As in the objection report, summary indexes are positions among the sorted ids in use,
		// not positions in the toolkit list.
		var hKeys = durations.Keys.OrderBy(i => i).ToArray();

		foreach (var pair in durations)
		{
			var highlighter = highlighters.FirstOrDefault(i => i.Id == pair.Key);

			if (highlighter is not null)
			{
				report.Highlighters.Add(new(highlighter, pair.Value, hKeys.IndexOf(highlighter.Id)));
			}
		}

		foreach (var deposition in depositions)
		{
			// Depositions without transcript lines produce no section in the report.
			if (deposition.TryGetTranscriptLines(out var lines))
			{
				// Only designations with a Limit whose top-level media is equivalent to this
				// deposition apply. Designations without a Limit count in the summaries above but
				// never mark lines.
				var designationsForDeposition = designations.Where(i => i.Limit is not null && (i.FindL1Media()?.IsEquivalent(deposition) ?? false)).ToReadOnly();
				// One report line is made per transcript line, in the same order, so an index from
				// FindLineIndex addresses both lists.
				var transcriptLines = lines.SelectToReadOnly(l => new TranscriptReportLine(l, null, null));

				if (settings.DesignationOverlapPriority == TranscriptReportDesignationOverlapPriority.HighlighterId)
				{
					// Order by the highlighter id so that highlighters with a lower id are applied last and become the primary highlighter
					designationsForDeposition = designationsForDeposition.OrderByDescending(db => db.Limit.HighlighterId).ToReadOnly();
				}

				foreach (var d in designationsForDeposition)
				{
					// A -1 from either end skips the designation. If begin is after end, the loop
					// below runs zero times and nothing is marked.
					var begin = lines.FindLineIndex(d.Limit.PageLineRange.Begin);
					var end = lines.FindLineIndex(d.Limit.PageLineRange.End);

					if (begin == -1 || end == -1)
					{
						// Invalid designation range
						continue;
					}

					// The lookup is in the report's summaries, so a designation whose highlighter
					// had no toolkit match is skipped.
					var highlighter = report.Highlighters.FirstOrDefault(h => h.Id == d.Limit.HighlighterId);

					if (highlighter is null)
					{
						// Highlighter not found for designation
						continue;
					}

					for (int i = begin; i <= end; i++)
					{
						var line = transcriptLines[i];

						// Each highlighter is added to a line once, even when several of its
						// designations overlap there. The list is created on first use and
						// re-sorted after each addition.
						if (line.Highlighters?.Contains(highlighter) != true)
						{
							(line.Highlighters ??= []).Add(highlighter);
                            line.Highlighters.Sort();
						}

						// Later designations overwrite earlier ones, so the last designation
						// applied to a line sets its primary highlighter. Without the id-priority
						// setting, that is decided by designation order.
						line.PrimaryHighlighter = highlighter;
					}
				}

				// The count passed is the number of highlighter summaries on the whole report, not
				// only those used by this deposition.
				TranscriptReportDeposition transcriptDeposition = new(deposition, transcriptLines, report.Highlighters.Count);
				report.Depositions.Add(transcriptDeposition);
			}
		}

		return report;
	}

	/// <summary>
	/// Builds a plain transcript for a deposition with no designations. Returns null when it has no
	/// transcript lines, and each of those callers drops the null.
	/// </summary>
	private TranscriptReport? CreateTranscriptReport(
		Deposition deposition,
		TranscriptReportSettings settings)
	{
		if (!deposition.TryGetTranscriptLines(out var lines))
		{
			return null;
		}

		// Each line starts with an empty highlighter array, and the deposition is given zero
		// highlighters.
		var transcriptLines = lines.SelectToArray(l => new TranscriptReportLine(l, null, ReadOnlyArray<ReportHighlighterSummary>.Empty));
		TranscriptReportDeposition transcriptDeposition = new(deposition, transcriptLines.AsReadOnlyArray<TranscriptReportLine>(), 0);

		ReportCoverPageOptions? coverPage = null;

		if (settings.IncludeCoverPage)
		{
			coverPage = new()
			{
				Id = deposition.Id,
				Title = deposition.Id,
				Subtitle = settings.CoverSubtitle,
				Date = settings.IncludeDateOnCover ? DateTime.Now.ToString("yyyy-MM-dd") : null
			};
		}

		TranscriptReport report = new(ReportContext.Paths)
		{
			FilenameWithoutExtension = GetReportFilenameWithoutExtension(deposition.Id, settings),
			Style = settings.Style,
			CoverPage = coverPage,
			HighlightDesignationText = settings.HighlightTranscriptText,
			IsFirstPageFull = settings.IsFirstPageFull,
			MinHighlightLightness = settings.MinHighlightLightness,
			PrintColorKey = settings.PrintColorKey,
			ReportType = settings.ReportType,
			Depositions = { transcriptDeposition },
			DesignationOverlapPriority = settings.DesignationOverlapPriority,
			MaxPerceivedTextLightness = settings.MaxPerceivedTextLightness,
		};

		return report;
	}

	/// <summary>
	/// For example, prefix "X" gives "X - standard" for Standard and "X - condensed" for both
	/// condensed types. Any other report type returns the prefix unchanged.
	/// </summary>
	private string GetReportFilenameWithoutExtension(string prefix, TranscriptReportSettings settings)
	{
		switch (settings.ReportType)
		{
			case TranscriptReportType.Standard:
				return prefix + " - standard";
			case TranscriptReportType.Condensed:
			case TranscriptReportType.CondensedVertical:
				return prefix + " - condensed";
		}

		return prefix;
	}


	private async Task<IReadOnlyArray<ObjectionReport>> CreateObjectionReports(Notebook notebook, ObjectionReportSettings settings, IRepositoryReadContext repo)
	{
		// A script attachment takes precedence: the notebook's children are not visited once a
		// script is found.
		if (notebook.Attachment is IScriptRecord script)
		{
			return (await CreateObjectionReport(script, settings, repo)).AsReadOnlyArrayOf<ObjectionReport>();
		}

		// Children are visited depth-first, in the order GetChildren returns them. A notebook with
		// no attachment match and no children yields an empty array.
		if (notebook.HasChildren)
		{
			var children = await notebook.GetChildren(repo);
			List<ObjectionReport> reports = [];

			foreach (var child in children)
			{
				reports.AddRange(await CreateObjectionReports(child, settings, repo));
			}

			return reports.AsReadOnlyArray();
		}

		return ReadOnlyArray<ObjectionReport>.Empty;
	}

	private async Task<IReadOnlyArray<DesignationReport>> CreateDesignationReports(Notebook notebook, DesignationReportSettings settings, IRepositoryReadContext repo)
	{
		// Mirrors the objection walk: the script attachment wins, then children are visited
		// recursively, and an empty array is returned otherwise.
		if (notebook.Attachment is IScriptRecord script)
		{
			return (await CreateDesignationReport(script, settings, repo)).AsReadOnlyArrayOf<DesignationReport>();
		}

		if (notebook.HasChildren)
		{
			var children = await notebook.GetChildren(repo);
			List<DesignationReport> reports = [];

			foreach (var child in children)
			{
				reports.AddRange(await CreateDesignationReports(child, settings, repo));
			}

			return reports.AsReadOnlyArray();
		}

		return ReadOnlyArray<DesignationReport>.Empty;
	}

	private async Task<IReadOnlyArray<TranscriptReport>> CreateTranscriptReports(Notebook notebook, TranscriptReportSettings settings, IRepositoryReadContext repo)
	{
		if (notebook.Attachment is IScriptRecord script)
		{
			return (await CreateTranscriptReport(script, settings, repo)).AsReadOnlyArrayOf<TranscriptReport>();
		}

		// Checked after the script case, so a deposition attachment is used only when the
		// attachment is not a script.
		if (notebook.Attachment is Deposition deposition)
		{
			// A deposition without transcript lines gives a null report, which becomes an empty
			// array here.
			return CreateTranscriptReport(deposition, settings).AsReadOnlyArrayOfWhereNotNull();
		}

		if (notebook.HasChildren)
		{
			var children = await notebook.GetChildren(repo);
			List<TranscriptReport> reports = [];

			foreach (var child in children)
			{
				reports.AddRange(await CreateTranscriptReports(child, settings, repo));
			}

			return reports.AsReadOnlyArray();
		}

		return ReadOnlyArray<TranscriptReport>.Empty;
	}

	/// <summary>
	/// Only the four known settings types are accepted, and each is served by this one class. Any
	/// other type throws here, before any report is built.
	/// </summary>
	public static IReportFactory CreateFactory(IReportContext reportContext)
	{
		switch (reportContext.Settings)
		{
			case CombinedReportSettings:
			case DesignationReportSettings:
			case TranscriptReportSettings:
			case ObjectionReportSettings:
				return new ReportFactory(reportContext);
		}

		throw new ArgumentOutOfRangeException(nameof(reportContext), "Report settings are of unknown type.");
	}

	/// <summary>
	/// Reads the context's settings on every access instead of keeping a copy from construction.
	/// </summary>
	protected ReportTypeSettings Settings => ReportContext.Settings;

	protected IReportContext ReportContext { get; }
}
