using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Represents a SRT closed caption file.
/// See: https://cosub.com/what-is-srt/
/// Does not include header information
/// </summary>
public abstract class ClosedCaptionSrtExport<TRecord> : ClosedCaptionExport<TRecord> where TRecord : IMediaRecord
{
	/// <summary>
	/// Creates a closed caption export for the specified script record, output path, and export context.
	/// </summary>
	/// <param name="record">The script record to include in the export.</param>
	/// <param name="outputPath">The file path where the closed caption export will be saved.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	public ClosedCaptionSrtExport(TRecord record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
	{
	}

	/// <summary>
	/// Creates a collection closed caption export for the specified collection of script records, output path, and export
	/// context.
	/// </summary>
	/// <param name="record">The script record to include in the export.</param>
	/// <param name="outputPath">The file path where the collection closed caption export will be saved. Cannot be null or empty.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	public ClosedCaptionSrtExport(IReadOnlyArray<TRecord> record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
	{
	}

	/// <inheritdoc/>
	protected override void WriteLine(TranscriptLine line, Highlighter? highlighter, int lineNumber, TimeRange range, StreamWriter writer)
	{
		//sequence number, time range, text.
		writer.WriteLine(lineNumber);
		// hh is only the hours component, so ranges must stay under 24 hours. 1 min 2.5 s writes
		// 00:01:02,500.
		writer.WriteLine("{0:hh\\:mm\\:ss\\,fff} --> {1:hh\\:mm\\:ss\\,fff}", range.Begin, range.End);
		if (highlighter != null)
		{
			// FONT tag supporting color
			writer.WriteLine(@$"<font color=""{highlighter.Color.Hex}"">{line.Text}</font>");
		}
		else
		{
			writer.WriteLine(line.Text);
		}
		// The blank line ends the cue. Without it the next sequence number would be read as
		// caption text.
		writer.WriteLine();
	}
}
