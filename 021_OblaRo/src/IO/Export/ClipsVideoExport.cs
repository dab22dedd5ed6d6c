/*
 * Turns a read-only array of clip records into a video export. Each record becomes one
 * VideoExportClip, in array order, with no loading step. The VideoExport base works with the
 * encoder settings, output path and export and media contexts.
 */
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Exports a set of clips as video.
    /// </summary>
    public class ClipsVideoExport : VideoExport<IClipRecord>
    {
        public ClipsVideoExport(IReadOnlyArray<IClipRecord> records, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext) : base(records, outputPath, encoding, exportContext, mediaContext)
        {
        }

        /// <summary>
        /// Passes the same Records and contexts but gives the copy EncoderSettings.Clone(true)
        /// rather than this export's settings object; the deepCopy argument is not used.
        /// </summary>
        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false) => new ClipsVideoExport(this.Records, newOutputPath, EncoderSettings.Clone(true), ExportContext, MediaContext);

        protected override Task<IReadOnlyArray<VideoExportClip>> GetClips()
        {
            return Task.FromResult(Records.Select((r, i) => new VideoExportClip(r)).ToReadOnly());
        }
    }
}
