using OblaRo.Media.Timelines;

namespace OblaRo.IO.Export;

/// <summary>
/// Outcome of a video export, including any scenes that could not be rendered.
/// </summary>
/// <param name="OutputPath">The file that should exist after a successful export.</param>
/// <param name="SkippedScenes">Scenes marked to be skipped when playing this programme.</param>
/// <param name="BlankScenes">Scenes that were included but could not produce frames, for example because no images were found for them.</param>
public sealed record VideoExportResult(string OutputPath, IReadOnlyList<SceneExportIssue> SkippedScenes, IReadOnlyList<SceneExportIssue> BlankScenes)
{
    /// <summary>
    /// Counts both lists, so a result is flagged even when every issue is a deliberate skip.
    /// Skipped scenes came from the programme's own play settings, while blank scenes were included
    /// but produced no frames. Callers that only care about rendering failures should check
    /// BlankScenes directly.
    /// </summary>
    public bool HasIssues => SkippedScenes.Count > 0 || BlankScenes.Count > 0;

    /// <summary>
    /// Per-scene presentation timing, in the same order the scenes were rendered. Empty for
    /// exports that do not produce a scene-by-scene record.
    /// </summary>
    public IReadOnlyList<SceneExportTiming> Scenes { get; init; } = Array.Empty<SceneExportTiming>();

    /// <summary>
    /// The exact profile the file was finalised with, when one was chosen for it: the
    /// dimensions, frame rate and movie heritage mapping. Null when finalisation did not
    /// know the profile and the export used the default SD mapping. A caller producing a
    /// sidecar companion uses this so the two deliverables cannot disagree.
    /// </summary>
    public EncodingProfile? Profile { get; init; }
}
