using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Represents a WebVTT closed caption file.
/// See: https://en.wikipedia.org/wiki/WebVTT
/// </summary>
public abstract class ClosedCaptionVttExport<TRecord> : ClosedCaptionExport<TRecord> where TRecord : IMediaRecord
{
	/// <summary>
	/// Creates a closed caption export for the specified script record, output path, and export context.
	/// </summary>
	/// <param name="record">The script record to include in the export.</param>
	/// <param name="outputPath">The file path where the closed caption export will be saved.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	public ClosedCaptionVttExport(TRecord record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
	{
	}

	/// <summary>
	/// Creates a collection closed caption export for the specified collection of script records, output path, and export
	/// context.
	/// </summary>
	/// <param name="record">The script record to include in the export.</param>
	/// <param name="outputPath">The file path where the collection closed caption export will be saved. Cannot be null or empty.</param>
	/// <param name="exportContext">The context that defines export settings and configuration.</param>
	public ClosedCaptionVttExport(IReadOnlyArray<TRecord> record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
	{
	}

	/// <inheritdoc/>
	protected override void WriteHeader(IReadOnlyArray<Highlighter> highlighters, StreamWriter writer)
	{
		// WEBVTT must be the first line, followed by a blank line before any style or cue block.
		writer.WriteLine("WEBVTT");
		writer.WriteLine();

		if (highlighters.Count > 0)
		{
			foreach (var h in highlighters)
			{
				// STYLE blocks must come before the first cue, which is why they are written in
				// the header, with one block per highlighter.
				writer.WriteLine("STYLE");
				// Doubled braces emit a literal brace in the composite format.
				writer.WriteLine("::cue(.{0}) {{", GetSafeCssClassName(h));
				writer.Write("  color: " + h.Color.Hex);
				writer.WriteLine("}");
				writer.WriteLine();
			}
		}
	}

	/// <inheritdoc/>
	protected override void WriteLine(TranscriptLine line, Highlighter? highlighter, int lineNumber, TimeRange range, StreamWriter writer)
	{
		writer.WriteLine(lineNumber);
		writer.WriteLine("{0:hh\\:mm\\:ss\\.fff} --> {1:hh\\:mm\\:ss\\.fff}", range.Begin, range.End);
		if (highlighter != null)
		{
			// See https://github.com/videojs/videojs-vtt.js?tab=readme-ov-file#cue-voice-spans
			writer.WriteLine($"<c.{GetSafeCssClassName(highlighter)}>{line.Text}</c>");
		}
		else
		{
			writer.WriteLine(line.Text);
		}
		writer.WriteLine();
	}

	private static string GetSafeCssClassName(Highlighter highlighter)
	{
		// Use the id rather than the name, which may contain spaces and special symbols.
		return $"hl-{highlighter.Id}";
	}
}
