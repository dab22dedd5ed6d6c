using System.Collections.Immutable;
using OblaRo.Collections;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// Exports records as one video file: each <see cref="VideoExportClip"/> is composed into a scene,
    /// in order, and the scenes are encoded with the selected profile of the encoder settings through
    /// the context's <see cref="IVideoExportPipeline"/>.
    /// </summary>
    public abstract class VideoExport<TRecord> : MediaExport<TRecord>
        where TRecord : IMediaRecord
    {
        protected VideoExport(TRecord record, string outputPath, AudiovisualEncoderSettings encoderSettings, IExportContext exportContext, IMediaContext mediaContext)
            : base(record, outputPath, exportContext, mediaContext)
        {
            EncoderSettings = encoderSettings;
        }

        protected VideoExport(IReadOnlyArray<TRecord> records, string outputPath, AudiovisualEncoderSettings encoderSettings, IExportContext exportContext, IMediaContext mediaContext)
            : base(records, outputPath, exportContext, mediaContext)
        {
            EncoderSettings = encoderSettings;
        }

        public AudiovisualEncoderSettings EncoderSettings { get; }

        /// <summary>
        /// The clips to export, in the order they play.
        /// </summary>
        protected abstract Task<IReadOnlyArray<VideoExportClip>> GetClips();

        public override async Task Export(IExecutionStatus status)
        {
            status.Message = DisplayName;
            var clips = await GetClips();
            if (clips.Count == 0)
                throw new ExportException($"'{DisplayName}' contains no exportable clips.");

            var playlist = new Playlist
            {
                Entries = clips.Select(c => c.ToPlaylistEntry(ExportContext.Composer, ExportContext.Repository)).ToImmutableArray()
            };
            var options = VideoExportOptions.Default with
            {
                PresentationAspect = ExportContext.AppSettings?.Presentation?.Aspect ?? default
            };

            var result = await ExportContext.VideoExportPipeline.Export(playlist, EncoderSettings.SelectedProfile, Path, status, options);
            if (result.HasIssues)
                throw new ExportException(PlaylistVideoExport.DescribeIssues(DisplayName, result));
        }
    }
}
