using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.IO.Import.Transcripts;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Single-transcript import for plain-text depo transcripts (`.txt` + `.mp4`). Parsing, metadata
/// lookup, and notebook insertion live in <see cref="TranscriptImportBase"/>; this subclass only
/// supplies the format-specific <see cref="LoadSource"/> implementation.
/// </summary>
public class TranscriptsTextImport : TranscriptImportBase
{
	public TranscriptsTextImport(string path, IImportContext importContext) : this(path, null, importContext) { }

	public TranscriptsTextImport(string path, Notebook? addToNotebook, IImportContext importContext) : base(path, addToNotebook, importContext) { }

	/// <summary>
	/// Reads the plain-text file at Path. The engine then works out the page and line numbers for
	/// this format.
	/// </summary>
	protected override TranscriptSourceDocument LoadSource(IExecutionStatus status)
	{
		return TextTranscriptSourceReader.Read(Path, status);
	}
}
