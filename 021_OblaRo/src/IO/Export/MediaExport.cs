/*
 * Base for exports that turn media records into a file at an output path. The single-record
 * constructor wraps its record in a read-only array and chains to the array constructor, and each
 * subclass supplies Clone and Export.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.IO.Export;

public abstract class MediaExport<TRecord> : MediaFile, IExportToFile
    where TRecord : IMediaRecord
{
    public MediaExport(TRecord record, string outputPath, IExportContext exportContext, IMediaContext mediaContext)
        : this(ReadOnlyArray.AsReadOnlyArrayOf(record), outputPath, exportContext, mediaContext)
    {        
    }

    public MediaExport(IReadOnlyArray<TRecord> records, string outputPath, IExportContext exportContext, IMediaContext mediaContext) 
        : base(outputPath, mediaContext)
    {
        Records = records;
        ExportContext = exportContext;

        // DisplayName is copied once here from the base class's Filename, and it has no setter
        // afterwards.
        DisplayName = Filename;
    }

    public IReadOnlyArray<TRecord> Records { get;  }

    public IExportContext ExportContext { get; }

    public string DisplayName { get; }

    public abstract IExportToFile Clone(string newOutputPath, bool deepCopy = false);

    public abstract Task Export(Threading.IExecutionStatus status);
}
