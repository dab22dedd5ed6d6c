using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation.Composition;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// One script playing on one host: its scenes, the scene on screen, the orchestrator that plays
/// them, and the state the presentation context keeps while the run lasts.
/// </summary>
public sealed class PlaylistRun(IReadOnlyList<ISceneRecord> scenes)
{
    /// <summary>
    /// Raised by each change of the script; a handler checks it is still the latest before it
    /// replaces the playlist. Read and written with <see cref="Interlocked"/>.
    /// </summary>
    public int ChangeGeneration;

    public IReadOnlyList<ISceneRecord> Scenes { get; set; } = scenes;

    /// <summary>
    /// The scene on screen, or -1 when the run shows none of its scenes.
    /// </summary>
    public int SceneIndex { get; set; }

    public PlaylistOrchestrator Orchestrator { get; init; }

    public IScriptRecord Script { get; init; }

    public IPresentationHost Host { get; init; }

    public PlaylistComposeOptions Options { get; init; }

    /// <summary>
    /// Where the current scene's run began on its clock, when known.
    /// </summary>
    public TimeSpan? CurrentSceneRunStartTime { get; set; }

    /// <summary>
    /// The handlers the run keeps on its script, so they can be removed when it ends.
    /// </summary>
    public EventHandler? ScriptChanged { get; set; }

    public EventHandler? ScriptDescendantsChanged { get; set; }

    /// <summary>
    /// The composition last attached with a timeline band, and where a band drag began.
    /// </summary>
    public Composition? TimelineBandAttached { get; set; }

    public (Composition Composition, DateTimeRange Range)? TimelinePanOrigin { get; set; }
}
