using OblaRo.IO.Import.Transcripts;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Single-transcript import for Word-based depo transcripts (`.docx` + `.mp4`). Parsing, metadata
/// lookup, and notebook insertion live in <see cref="TranscriptImportBase"/>; this subclass only
/// supplies the substrate-loading implementation.
/// </summary>
public class TranscriptsWordImport : TranscriptImportBase
{
	public TranscriptsWordImport(string path, IImportContext importContext) : this(path, null, importContext) { }

	public TranscriptsWordImport(string path, Notebook? addToNotebook, IImportContext importContext) : base(path, addToNotebook, importContext) { }

	protected override TranscriptSourceDocument LoadSource(IExecutionStatus status)
	{
		Media.IWordDocument word = ImportContext.MediaProvider.GetWordDocument(Path);
		// The reference to the document is held only while it is read. It is released when the
		// source is returned or if reading throws.
		using (word.HoldReference(status.CancellationToken))
		{
			return WordTranscriptSourceReader.Read(word, Path, status);
		}
	}
}
