using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation.Composition;

namespace OblaRo.IO.Export
{
    /// <summary>
    /// One clip or scene of a <see cref="VideoExport{TRecord}"/>: its record, composed into one scene
    /// of the exported playlist and played for the record's duration.
    /// </summary>
    public class VideoExportClip
    {
        public VideoExportClip(IMediaRecord record)
        {
            Record = record;
        }

        public IMediaRecord Record { get; }

        /// <summary>
        /// The span the record plays; zero for a record without one.
        /// </summary>
        public TimeSpan Duration => (Record as IHasDuration)?.Duration ?? TimeSpan.Zero;

        /// <summary>
        /// The playlist entry that composes the record when the export reaches it. A composition
        /// whose media drives its clock plays on the media's clock, any other holds for the duration.
        /// </summary>
        public PlaylistEntry ToPlaylistEntry(IPresentationComposer composer, IRepository repository) => new()
        {
            Label = Record.GetLabel(),
            Tag = Record,
            ComposeScene = async (context, _) =>
            {
                var composition = await composer.Compose(Record, repository, context);
                return new PlaylistScene
                {
                    Composition = composition,
                    Clock = composition.MediaClockDriver is null ? new SceneClock.Fixed(Duration) : new SceneClock.Media(Duration),
                };
            },
        };
    }
}
