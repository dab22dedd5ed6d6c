using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Represents a closed-caption WebVTT subtitles file for a <see cref="IScriptRecord"/>.
/// </summary>
public class ScriptClosedCaptionVttExport : ClosedCaptionVttExport<IScriptRecord>
{

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptClosedCaptionVttExport"/> class.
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
    public ScriptClosedCaptionVttExport (IScriptRecord record, string outputPath, IExportContext exportContext)
        : base(record, outputPath, exportContext) {
    }

    /// <summary>
    /// Creates a copy of this <see cref="ScriptClosedCaptionVttExport"/> configured
    /// to output to the specified path.
    /// </summary>
    /// <param name="newOutputPath">
    /// The new path to save the file to.
    /// </param>
    /// <param name="deepCopy">
    /// <c>true</c> to make a deep copy, or <c>false</c> to make a shallow copy.
    /// </param>
    /// <returns>
    /// A new <see cref="ScriptClosedCaptionVttExport"/>.
    /// </returns>
    public override IExportToFile Clone (string newOutputPath, bool deepCopy = false) {
        // The copy is rebuilt from the first record and the same export context, so deepCopy has
        // no effect here and the copy is always shallow. The new instance differs only in its
        // output path; the record and context remain shared between the two exports.
        return new ScriptClosedCaptionVttExport(this.Records[0], newOutputPath, this.ExportContext);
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
        // Only the first record is consulted, matching the single record passed to the
        // constructor. Designations are gathered from that script's scene attachments; the result
        // is nullable, so a script without attachments may yield null rather than an empty list.
        return this.Records[0].FindSceneAttachments<Designation>(repo);
    }
}
