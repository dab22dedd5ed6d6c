using System.Collections.Immutable;
 
namespace OblaRo.Graphics.Composition {
 
    public sealed record Playlist {
        /// <summary>
        /// Defaults to Empty rather than an uninitialized ImmutableArray, whose members throw, so a
        /// new playlist enumerates as zero entries.
        /// </summary>
        public ImmutableArray<PlaylistEntry> Entries { get; init; } = ImmutableArray<PlaylistEntry>.Empty;

        /// <summary>
        /// One shared instance holds because init-only properties cannot change after construction.
        /// </summary>
        public static Playlist Empty { get; } = new();
    }
 
    // Scene-scoped context for the composer: linked media, and the authoring
    // suppressions (03-08/03-09) that keep the authored graph out of presenting
    // mode.
    public sealed record SceneComposeContext {
        /// <summary>
        /// Every member is at its default: no linked media, no suppressions, null LinkedMediaFrom.
        /// </summary>
        public static SceneComposeContext Initial { get; } = new();

        public object? LinkedMedia { get; init; }

        public bool SuppressAuthoredLinks { get; init; }

        public bool SuppressTranscriptBand { get; init; }

        public bool SuppressPresentationBackground { get; init; }

        // Absolute media time of the source's first frame. Player
        // sources pre-seek input to this point so the graph's time zero is the
        // seekable file origin while scene TIMING stays slice-relative; 0 for
        // whole-file sources.
        public TimeSpan? LinkedMediaFrom { get; init; }

        // The running scene's deck timing context for the per-scene
        // overlay raster.
        public object? RunState { get; init; }

        // Start a fullscreen scene video with a WHOLE-FILE key zone
        // (decklink) instead of a slice-relative one: the switch needs the key
        // stream to match the fill from its first frame.
        public bool WholeFileVideoKey { get; init; }
    }
}
