using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// Represents a closed caption file for export.
/// </summary>
public abstract class ClosedCaptionExport<TRecord> : TextFile, IExportToFile where TRecord : IMediaRecord
{
	/// <summary>
	/// Creates a closed caption export for the specified script record, output path, and export context.
	/// </summary>
	/// <param name="record">The script record to include in the export.</param>
	/// <param name="outputPath">The file path where the closed caption export will be saved.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	protected ClosedCaptionExport(TRecord record, string outputPath, IExportContext exportContext) : this(ReadOnlyArray.AsReadOnlyArrayOf(record), outputPath, exportContext)
	{
	}

	/// <summary>
	/// Creates a collection closed caption export for the specified collection of script records, output path, and export context.
	/// </summary>
	/// <param name="records">The script records to include in the export.</param>
	/// <param name="outputPath">The file path where the collection closed caption export will be saved. Cannot be null or empty.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	protected ClosedCaptionExport(IReadOnlyArray<TRecord> records, string outputPath, IExportContext exportContext) : base(outputPath, exportContext.FileManager)
	{
		Records = records;
		ExportContext = exportContext;
		// Filename may be null, so the display name falls back to empty.
		DisplayName = Filename ?? string.Empty;
	}

	/// <inheritdoc/>
	public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

	/// <inheritdoc/>
	public async Task Export(IExecutionStatus status)
	{
		var designations = await ExportContext.Repository.Read(async r => await GetDesignations(r));

		// Lay out the designations back to back, each one taking its own duration
		var timed = new List<(Designation Designation, TimeRange TimeRange)>(designations.Count);
		var offset = TimeSpan.Zero;
		foreach (var designation in designations)
		{
			// Durations of 5 s then 3 s give output ranges of 0–5 s and 5–8 s, whatever the
			// designations' positions in the source media.
			timed.Add((designation, new TimeRange(offset, offset + designation.Duration)));
			offset += designation.Duration;
		}

		await ExportTimed(timed);
	}

	/// <summary>
	/// Writes the closed caption file for designations with already computed time ranges.
	/// </summary>
	public Task ExportTimed(IReadOnlyList<(Designation Designation, TimeRange TimeRange)> timed)
	{
		FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path));
		if (System.IO.File.Exists(Path))
		{
			// A failed delete is ignored. The writer below opens without append and replaces the
			// contents either way.
			try
			{
				System.IO.File.Delete(Path);
			}
			catch // If reading is in progress, oh well
			{
			}
		}
		using StreamWriter streamWriter = new StreamWriter(Path);

		// With the setting off the list is empty, so no highlighter matches any designation and no
		// styles are written.
		var highlighters = ExportContext.Settings.UseHighlighterColorForClosedCaptions ? ExportContext.Highlighters : ReadOnlyArray<Highlighter>.Empty;
		// Numbering runs across all designations and starts at 1, as SRT sequence numbers do.
		int curLineNumber = 1;
		WriteHeader(highlighters, streamWriter);

		foreach (var (designation, range) in timed)
		{
			var lines = designation.GetDesignationLines(false);
			var end = designation.TimeRange;
			var firstLine = lines.Where(l => l.VideoStopTime > end.Begin).FirstOrDefault(); // find the index of the line with an end time after the designation begin time. Note that if designative playback started before that and the actual line had a begin time before the designation begin time, that isn't taken into account in this calculation (we just start from the line that ends after the designation begins)
			// A designation with no line ending after its start writes nothing, but its duration
			// was still reserved in the timeline.
			if (firstLine != null)
			{
				int startIndex = lines.IndexOf(firstLine);
				// A designation without a Limit, or whose highlighter is not in the list, gets
				// plain captions.
				var highlighter = highlighters.FirstOrDefault(h => h.AutoId == designation.Limit?.HighlighterId);

				// curTime moves through the output timeline. curAudioTime moves through the source
				// media, starting at the designation's own begin.
				var curTime = range.Begin;
				var curAudioTime = end.Begin;
				var linesToWrite = lines.Skip(startIndex).ToList();
				for (int i = 0; i < linesToWrite.Count; i++)
				{
					var line = linesToWrite[i];
					var durationLeft = range.End - curTime;
					// Stops once the designation's output slot is used up, and any remaining lines
					// are dropped.
					if (durationLeft <= TimeSpan.Zero)
					{
						break;
					}

					bool lastLine = i == linesToWrite.Count - 1 || line.VideoStopTime >= end.End; // last line to include in audibility calc: has last index, or ends after the designation ends

					// The first line is measured from the designation's begin, and later ones from
					// the previous line's stop. A designation beginning at 10 s whose first line
					// stops at 13 s gives 3 s.
					var lineDuration = line.VideoStopTime - curAudioTime;
					// The last line stretches or shrinks to fill the slot, so an 8 s slot with 6 s
					// already used gives it 2 s.
					if (lastLine || lineDuration > durationLeft)
					{
						// The last line, or a line longer than what is left, takes the remaining duration
						lineDuration = durationLeft;
					}

					var lineTimeRange = new TimeRange(curTime, curTime + lineDuration);
					WriteLine(line, highlighter, curLineNumber, lineTimeRange, streamWriter);
					curLineNumber++;

					curTime += lineDuration;
					// The next line's duration is measured from where this one stopped in the
					// source.
					curAudioTime = line.VideoStopTime;

					if (lastLine)
					{
						break;
					}
				}
			}
		}

		// The footer follows all designations, even if none of them produced a line.
		WriteFooter(streamWriter);
		// All writing is synchronous, so the task is already complete on return.
		return Task.CompletedTask;
	}

	/// <summary>
	/// Gets the designations to export, in order.
	/// </summary>
	/// <param name="repo">The repository read context.</param>
	/// <returns>The designations to export.</returns>
	protected abstract Task<List<Designation>> GetDesignations(IRepositoryReadContext repo);

	/// <summary>
	/// Writes the header contents before any lines are written. May include things like global styling for the file format.
	/// </summary>
	protected virtual void WriteHeader(IReadOnlyArray<Highlighter> highlighters, StreamWriter writer)
	{
	}

	/// <summary>
	/// Writes the footer contents after all lines have been written. Must write contents in line with the file format spec.
	/// </summary>
	protected virtual void WriteFooter(StreamWriter writer)
	{
	}

	/// <summary>
	/// Writes a single line item for the line, with specified highlighter (if any), line number, and time range.
	/// </summary>
	/// <param name="line">The transcript line.</param>
	/// <param name="highlighter">The highlighter for the line if any.</param>
	/// <param name="lineNumber">The line number (increasing within the transcript file).</param>
	/// <param name="range">The time range.</param>
	/// <param name="writer">The text writer.</param>
	protected abstract void WriteLine(TranscriptLine line, Highlighter? highlighter, int lineNumber, TimeRange range, StreamWriter writer);

	/// <summary>
	/// Gets the collection of records to be exported.
	/// </summary>
	public IReadOnlyArray<TRecord> Records { get; }

	/// <summary>
	/// Gets the context associated with the export.
	/// </summary>
	public IExportContext ExportContext { get; }

	/// <summary>
	/// Gets the display name of the export.
	/// </summary>
	public string DisplayName { get; }

	/// <summary>
	/// Creates a closed caption export for the specified script record, format, file path, and export context.
	/// </summary>
	/// <param name="format">The closed caption format to use (e.g., SAMI, SRT, WebVTT).</param>
	/// <param name="script">The script record to include in the export.</param>
	/// <param name="path">The file path where the closed caption file will be saved.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	/// <returns>A new instance of a closed caption export for the specified script record and format.</returns>
	/// <exception cref="ExportException">Thrown if the specified format is not supported.</exception>
	public static ClosedCaptionExport<IScriptRecord> ForScript(ClosedCaptionFormat format, IScriptRecord script, string path, IExportContext exportContext) => format switch
	{
		ClosedCaptionFormat.SAMI => new ScriptClosedCaptionSamiExport(script, path, exportContext),
		ClosedCaptionFormat.SRT => new ScriptClosedCaptionSrtExport(script, path, exportContext),
		ClosedCaptionFormat.WebVTT => new ScriptClosedCaptionVttExport(script, path, exportContext),
		_ => throw new ExportException($"Unsupported closed caption format: {format}"),
	};
}
