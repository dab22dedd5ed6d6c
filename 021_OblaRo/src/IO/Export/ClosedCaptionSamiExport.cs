using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Represents a SAMI closed caption file.
/// See: https://en.wikipedia.org/wiki/SAMI
/// </summary>
public abstract class ClosedCaptionSamiExport<TRecord> : ClosedCaptionExport<TRecord> where TRecord : IMediaRecord
{
	/// <summary>
	/// Creates a closed caption export for the specified script record, output path, and export context.
	/// </summary>
	/// <param name="record">The script record to include in the export.</param>
	/// <param name="outputPath">The file path where the closed caption export will be saved.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	public ClosedCaptionSamiExport(TRecord record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
	{
	}

	/// <summary>
	/// Creates a collection closed caption export for the specified collection of script records, output path, and export
	/// context.
	/// </summary>
	/// <param name="record">The script record to include in the export.</param>
	/// <param name="outputPath">The file path where the collection closed caption export will be saved. Cannot be null or empty.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	public ClosedCaptionSamiExport(IReadOnlyArray<TRecord> record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
	{
	}

	/// <inheritdoc/>
	protected override void WriteFooter(StreamWriter writer)
	{
		// Closes the BODY and SAMI elements opened by the header, so the two methods must change
		// together.
		writer.WriteLine("  </BODY>");
		writer.WriteLine("</SAMI>");
	}

	/// <inheritdoc/>
	protected override void WriteHeader(IReadOnlyArray<Highlighter> highlighters, StreamWriter writer)
	{
		writer.WriteLine("<SAMI>");
		writer.WriteLine("  <HEAD>");
		writer.WriteLine("    <TITLE></TITLE>");
		writer.WriteLine("    <SAMIParam>");
		// Start values are written in milliseconds, which matches this time unit.
		writer.WriteLine("      Metrics { time: ms; }");
		writer.WriteLine("      Spec { MSFT: 1.0; }");
		writer.WriteLine("    </SAMIParam > ");
		writer.WriteLine("    <STYLE TYPE=\"text/css\">");
		writer.WriteLine("      <!--");
		writer.WriteLine("      P { font-family: sans-serif; color: white; }");
		// Every SYNC paragraph written by this class refers to this ENCC class.
		writer.WriteLine("      .ENCC { Name:English; lang: en-US; SAMIType: CC; }");
		writer.WriteLine("      -->");
		writer.WriteLine("    </STYLE>");
		writer.WriteLine("  </HEAD>");
		writer.WriteLine("  <BODY>");
	}

	/// <inheritdoc/>
	protected override void WriteLine(TranscriptLine line, Highlighter? highlighter, int lineNumber, TimeRange range, StreamWriter writer)
	{
		if (highlighter != null) // replacing the ClassName and creating a custom font styling
		{
			// Two uppercase hex digits per channel, so red 255, green 128, blue 0 gives FF8000.
			string hex = $"{highlighter.Color.R:X2}{highlighter.Color.G:X2}{highlighter.Color.B:X2}";
			writer.WriteLine("\t  <SYNC Start={0}><P Class=ENCC Style=\"color: {1};\"><FONT Color=\"#{2}\">{3}", (long)range.Begin.TotalMilliseconds, hex, hex, line.Text);
		}
		else
		{
			// SAMI cues carry only a start time. Each caption stays up until the next SYNC, so
			// range.End is not written.
			writer.WriteLine("\t  <SYNC Start={0}><P Class=ENCC>{1}", (long)range.Begin.TotalMilliseconds, line.Text);
		}
	}
}
