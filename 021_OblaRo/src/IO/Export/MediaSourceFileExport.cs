/*
 * Exports a record by copying its existing source media file to the output path, rather than
 * writing new image data. The destination folder is created before the copy.
 */
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public class MediaSourceFileExport : MediaExport<IMediaRecordWithFile>, IImageExport
{
    public MediaSourceFileExport(IMediaRecordWithFile record, string outputPath, IExportContext exportContext, IMediaContext mediaContext)
        : base(record, outputPath, exportContext, mediaContext)
    {        
    }

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new MediaSourceFileExport(Records[0], newOutputPath, ExportContext, MediaContext);
    }

    public override async Task Export(IExecutionStatus status)
    {        
        var outputPath = Path;        
        FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath)!);;

        var record = Records[0];
        // If no existing media file is found for the record, an exception naming the record's
        // label is thrown and nothing is copied.
        if (!record.TryFindExistingMediaPath(out var path)) {
            throw new Exception($"Media file not found for record {record.GetLabel()}.");
        }

        await FileManager.CopyFile(path, outputPath, status);
    }
}
