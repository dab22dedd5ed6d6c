/*
 * Exports scene records as a video by passing each record to the base video export as one clip.
 * Records, encoder settings and both contexts go unchanged to the base class, which holds them;
 * this class supplies only the clip list.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.IO.Export
{
    public class ScenesVideoExport : VideoExport<ISceneRecord>
    {
        public ScenesVideoExport(IReadOnlyArray<ISceneRecord> records, string outputPath, AudiovisualEncoderSettings encoding, IExportContext exportContext, IMediaContext mediaContext)
            : base(records, outputPath, encoding, exportContext, mediaContext)
        {
        }

        /// <summary>
        /// Encoder settings are always deep-copied, so edits to the copy stay separate; records and
        /// contexts are shared.
        /// </summary>
        public override IExportToFile Clone(string newOutputPath, bool deepCopy = false) => new ScenesVideoExport(this.Records, newOutputPath, this.EncoderSettings.Clone(true), this.ExportContext, this.MediaContext);

        protected override Task<IReadOnlyArray<VideoExportClip>> GetClips()
        {
            // Builds one clip per record, in record order, at once and wraps the list in an
            // already finished task, so no asynchronous work happens here.
            return Task.FromResult(this.Records.Select((r,i) => new VideoExportClip(r)).ToReadOnly());
        }
    }
}
