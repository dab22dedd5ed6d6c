/*
 * Serialises the selected notebooks to an XML file. It loads them into a notebook export DTO and
 * saves that DTO through the file manager.
 */
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.IO.Export;

public class NotebooksXmlExport : XmlExport<Notebook>
{
    public NotebooksXmlExport(IReadOnlyArray<Notebook> records, string outputPath, IExportContext exportContext)
        : base(records, outputPath, exportContext)
    {        
    }

    public bool IncludeSubnotebooks => ExportContext.Settings.IncludeSubnotebooks;        

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new NotebooksXmlExport(Records, newOutputPath, ExportContext);
    }

    public override async Task Export(Threading.IExecutionStatus status)
    {
        // A failure in folder creation, DTO loading or saving is caught here and rethrown from
        // finally as an AggregateException. Callers therefore receive the original exception
        // wrapped rather than directly.
        List<Exception> errors = new();
        try {
            var outputPath = Path;
            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath)!);

            var notebooksDto = new NotebookExportDto();
            await DtoHelper.Load(notebooksDto, Records, true);
            XmlUtil.Save(notebooksDto, outputPath, FileManager);
        }
        catch (Exception ex) {
            errors.Add(ex);
        }
        finally {
            if (errors.Count > 0) {
                throw new AggregateException(errors);
            }
        }
    }
}
