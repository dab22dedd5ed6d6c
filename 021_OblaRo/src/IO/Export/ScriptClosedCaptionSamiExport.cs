using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Represents a closed-caption SAMI subtitles file for a <see cref="IScriptRecord"/>.
/// </summary>
public class ScriptClosedCaptionSamiExport : ClosedCaptionSamiExport<IScriptRecord>
{

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptClosedCaptionSamiExport"/> class.
    /// </summary>
    /// <param name="record">
    /// The <see cref="IScriptRecord"/> to export.
    /// </param>
    /// <param name="outputPath">
    /// The path to the exported file.
    /// </param>
    /// <param name="exportContext">
    /// An <see cref="IExportContext"/> containing common settings and properties.
    /// </param>
    public ScriptClosedCaptionSamiExport (IScriptRecord record, string outputPath, IExportContext exportContext)
        : base(record, outputPath, exportContext) {
    }

    /// <summary>
    /// Creates a copy of this <see cref="ScriptClosedCaptionSamiExport"/> configured
    /// to output to the specified path.
    /// </summary>
    /// <param name="newOutputPath">
    /// The new path to save the file to.
    /// </param>
    /// <param name="deepCopy">
    /// <c>true</c> to make a deep copy, or <c>false</c> to make a shallow copy.
    /// </param>
    /// <returns>
    /// A new <see cref="ScriptClosedCaptionSamiExport"/>.
    /// </returns>
    public override IExportToFile Clone (string newOutputPath, bool deepCopy = false) {
        // The copy is rebuilt from the first record and the shared export context, so it always
        // behaves as a shallow copy whatever deepCopy says. Only the output path differs; settings
        // and properties on the context stay shared with this instance, so changing them through
        // either export affects both.
        return new ScriptClosedCaptionSamiExport(this.Records[0], newOutputPath, this.ExportContext);
    }

    /// <summary>
    /// Gets the designation metadata attached to the record being exported.
    /// </summary>
    /// <param name="repo">
    /// The repository to retrieve the metadata from.
    /// </param>
    /// <returns>
    /// A <see cref="List{T}"/> containing all designations attached to the
    /// designated <see cref="IScriptRecord"/>.
    /// </returns>
    protected override Task<List<Designation>?> GetDesignations (IRepositoryReadContext repo) {
        // Only the first record is read, because this export is built from a single script record.
        // The designations come from that record's scene attachments, and the returned list may be
        // null, so callers must handle a script with no designations as well as an empty list.
        return this.Records[0].FindSceneAttachments<Designation>(repo);
    }
}
