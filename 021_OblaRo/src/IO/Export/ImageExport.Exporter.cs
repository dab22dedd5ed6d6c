/*
 * Writes one media record to an image file through the export context's image writer. It uses the
 * image writer settings from the context's settings and makes sure the target folder exists first.
 */
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public class ImageExport : MediaExport<IMediaRecord>, IImageExport
{
    public ImageExport(IMediaRecord record, string outputPath, IExportContext exportContext, IMediaContext mediaContext)
        : base(record, outputPath, exportContext, mediaContext)
    {        
    }

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new ImageExport(Records[0], newOutputPath, ExportContext, MediaContext);
    }

    public override async Task Export(IExecutionStatus status)
    {
        var outputPath = Path;
        FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath)!);

        // Any file already at the target is removed before writing. If the delete throws, the
        // error is ignored and the writer still runs against that path.
        if (File.Exists(outputPath)) {
            try {
                File.Delete(outputPath);
            }
            catch {} // Only overwrite if it works
        }

        var settings = ExportContext.Settings.ImageWriterSettings;
        await ExportContext.ImageWriter.Write(Records[0], outputPath, settings, status.ToRange(0.9f));
    }
}
