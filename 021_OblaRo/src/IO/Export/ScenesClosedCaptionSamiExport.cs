using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Exports the designation of a scene as a SAMI file.
/// </summary>
public class ScenesClosedCaptionSamiExport : ClosedCaptionSamiExport<ISceneRecord>
{
    /// <inheritdoc/>
    public ScenesClosedCaptionSamiExport(
            IReadOnlyArray<ISceneRecord> record,
            string outputPath,
            IExportContext exportContext)
        : base(record, outputPath, exportContext)
    { }

    /// <inheritdoc/>
    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        => new ScenesClosedCaptionSamiExport(Records, newOutputPath, ExportContext);

    /// <inheritdoc/>
    protected override Task<List<Designation>> GetDesignations(IRepositoryReadContext repo)
        => Task.FromResult(Records.FindAttachments<Designation>());
}
