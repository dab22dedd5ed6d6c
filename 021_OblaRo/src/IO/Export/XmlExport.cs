/*
 * Binds an XML file at an output path to an export context, whose file manager is passed to the
 * base, and names the export after the file. Subclasses supply cloning to a new path and the
 * asynchronous export itself, and the generic form also holds the case records to write.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public abstract class XmlExport : XmlFile, IExportToFile
{
	public IExportContext ExportContext { get; }

	public string DisplayName { get; }

	protected XmlExport(string path, IExportContext exportContext) : base(path, exportContext.FileManager)
	{
		ExportContext = exportContext;
		DisplayName = Filename;
	}

	public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

	public abstract Task Export(IExecutionStatus status);
}

public abstract class XmlExport<TRecord>
		(IReadOnlyArray<TRecord> records, string outputPath, IExportContext exportContext)
		: XmlExport(outputPath, exportContext)
		where TRecord : class, ICaseRecord
{
	public IReadOnlyArray<TRecord> Records { get; } = records;
}
