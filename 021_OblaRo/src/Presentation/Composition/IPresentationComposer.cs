using System.Collections.Generic;
using System.Threading.Tasks;

using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Presentation.Composition
{
    using Composition = OblaRo.Graphics.Composition.Composition;

    /// <summary>
    /// Describes a composer that builds presentation compositions from records.
    /// </summary>
    public interface IPresentationComposer : IComposer
    {
        /// <summary>
        /// Composes the specified record.
        /// </summary>
        Task<Composition> Compose(IMediaRecord record, IRepository repository);

        /// <summary>
        /// Composes the specified record within a scene context.
        /// </summary>
        Task<Composition> Compose(IMediaRecord record, IRepository repository, SceneComposeContext sceneContext);

        /// <summary>
        /// Composes the specified record sets.
        /// </summary>
        Composition Compose(IReadOnlyList<MediaRecordSet> recordSets);

        /// <summary>
        /// Composes the specified record into a pane of an existing composition.
        /// </summary>
        Task<Composition> ComposeIntoPane(Composition composition, int paneIndex, IMediaRecord record, IRepository repository);

        /// <summary>
        /// Composes the specified record sets within a scene context.
        /// </summary>
        Composition Compose(IReadOnlyList<MediaRecordSet> recordSets, SceneComposeContext sceneContext);

        /// <summary>
        /// Composes a playlist for the specified script.
        /// </summary>
        Task<Playlist> ComposePlaylist(IScriptRecord script, IRepository repository);

        /// <summary>
        /// Composes a playlist for the specified script with the specified options.
        /// </summary>
        Task<Playlist> ComposePlaylist(IScriptRecord script, IRepository repository, PlaylistComposeOptions options);

        /// <summary>
        /// Composes scrolling transcript text for the specified lines.
        /// </summary>
        Composition ComposeTranscriptText(string contentId, IReadOnlyList<TranscriptLine> lines, ScrollingTextSettings settings, MediaDisplayInfo displayInfo = null);

        /// <summary>
        /// Composes the timeline band for the specified script.
        /// </summary>
        VisualBuilder ComposeTimelineBand(TimelineScript script, DatabaseId selectedSceneId, SceneComposeContext context, DatabaseId hoveredSceneId = default);

        /// <summary>
        /// Returns the specified composition with a pane inset applied.
        /// </summary>
        Composition WithPaneInset(Composition composition);
    }
}
