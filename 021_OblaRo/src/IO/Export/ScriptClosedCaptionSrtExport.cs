/*
 * Adapts the SRT closed-caption export to one script record: Clone keeps that record and context,
 * and GetDesignations returns the designations found among its scene attachments.
 */
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.IO.Export;

public class ScriptClosedCaptionSrtExport(IScriptRecord record, string outputPath, IExportContext exportContext)
    : ClosedCaptionSrtExport<IScriptRecord>(record, outputPath, exportContext)
{
    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false) =>
        new ScriptClosedCaptionSrtExport(Records[0], newOutputPath, ExportContext);

    protected override Task<List<Designation>> GetDesignations(IRepositoryReadContext repo) =>
        Records[0].FindSceneAttachments<Designation>(repo);
}
