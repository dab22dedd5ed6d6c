/*
 * Builds a video export from a single script record. Before clips are produced, the script's
 * children are loaded from the export context's repository. Each child, cast to ISceneRecord, then
 * becomes one VideoExportClip in child order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.IO.Export
{
    /// <summary>Exports the scenes of a script as video.</summary>
    public class ScriptVideoExport : VideoExport<IScriptRecord>
    {
        public ScriptVideoExport(IScriptRecord record, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext) : base(record, outputPath, encoding, exportContext, mediaContext)
        {
        }


        /// <summary>
        /// Clones from the first record, with EncoderSettings.Clone(true) in place of the shared
        /// settings; deepCopy is unused.
        /// </summary>
        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false) => new ScriptVideoExport(Records[0], newOutputPath, EncoderSettings.Clone(true), ExportContext, MediaContext);

        protected override async Task<IReadOnlyArray<VideoExportClip>> GetClips()
        {
            var script = Records[0];
            // LoadChildren has to finish before Children is read, and a child that is not an
            // ISceneRecord makes the cast below throw InvalidCastException.
            await script.LoadChildren(ExportContext.Repository);
            return script.Children.ReadOnly.Select((r, i) => new VideoExportClip((ISceneRecord)r)).ToReadOnly();
        }
    }
}
