/*
 * Exports exactly one script to an XML file by loading a DTO from the repository, with transcript
 * and annotation inclusion taken from settings, and then saving it.
 */
using OblaRo.Dto;

namespace OblaRo.IO.Export;

public class ScenesXmlExport : XmlExport<IScriptRecord>
{
    public AnnotationInclusion AnnotationsFilter { get; set; } =AnnotationInclusion.All;

    public ScenesXmlExport(IReadOnlyArray<IScriptRecord> records, string outputPath, IExportContext exportContext) : base(records, outputPath, exportContext)
    {
    }

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new ScenesXmlExport(Records, newOutputPath, ExportContext) { AnnotationsFilter = AnnotationsFilter };
    }

    public override async Task Export(IExecutionStatus status)
    {
        List<Exception> errors = [];

        try
        {
            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path)!);
            
            // any count other than one throws, and the exception is wrapped below like the rest
            Guard.IsCountBetween(1, 1, Records, nameof(Records));

            ScriptExportDto exportDto = new();

            using (var repo = await ExportContext.Repository.OpenRead())
            {
                bool isIncludeTranscript = ExportContext.Settings.IncludeTranscriptsInScenes;
                AnnotationInclusion annotationInclusion = ExportContext.Settings.IncludeAnnotationsInScenes ? AnnotationInclusion.All : AnnotationInclusion.None;
                // both must allow a kind: settings off gives None, and settings on leaves just
                // what AnnotationsFilter allows
                annotationInclusion &= AnnotationsFilter;
                await DtoHelper.Load(exportDto, Records[0], annotationInclusion, isIncludeTranscript, repo, ExportContext.Highlighters, FileManager);
            }

            XmlUtil.Save(exportDto, Path, FileManager);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }
        finally
        {
            // callers therefore see an AggregateException with the single original exception
            // inside
            if (errors.Count > 0)
                throw new AggregateException(errors);
        }
    }
}
