/*
 * Closed-caption SRT export for scene records, where the designations come straight from the
 * records' own attachments and the repository context is not consulted.
 */
namespace OblaRo.IO.Export;

public class ScenesClosedCaptionSrtExport : ClosedCaptionSrtExport<ISceneRecord>
{
    public ScenesClosedCaptionSrtExport(IReadOnlyArray<ISceneRecord> record, string outputPath, IExportContext exportContext) : base(record, outputPath, exportContext)
    {
    }

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new ScenesClosedCaptionSrtExport(Records, newOutputPath, ExportContext);
    }

    protected override Task<List<Designation>> GetDesignations(IRepositoryReadContext repo) =>
        Task.FromResult(Records.FindAttachments<Designation>());
}
