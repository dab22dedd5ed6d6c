using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Exports the designation of a scene as a WebVTT file.
/// </summary>
public class ScenesClosedCaptionVttExport : ClosedCaptionVttExport<ISceneRecord>
{
    /// <inheritdoc/>
    public ScenesClosedCaptionVttExport(
            IReadOnlyArray<ISceneRecord> record,
            string outputPath,
            IExportContext exportContext)
        : base(record, outputPath, exportContext)
    { }

    /// <inheritdoc/>
    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        => new ScenesClosedCaptionVttExport(Records, newOutputPath, ExportContext);

    /// <inheritdoc/>
    protected override Task<List<Designation>> GetDesignations(IRepositoryReadContext repo)
        => Task.FromResult(Records.FindAttachments<Designation>());
}
