using OblaRo.Collections;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Scene navigation for the designation renderer. It reads the presented scene, finds it in the presentation's
/// scene run, and steps or jumps between the run's scenes.
/// </summary>
internal static class DesignationSceneNavigation
{
    /// <summary>
    ///   The presented scene's id, or <c>null</c>.
    ///   <para>For scene content this is its non-empty scene id. For overlay content it is its non-empty media id.</para>
    /// </summary>
    public static string GetSceneId(MediaDisplayInfo content) =>
        content is { MediaType: MediaType.Scene, SceneId: { Length: > 0 } id } ? id
        : content is { MediaType: MediaType.Overlay, MediaId: { Length: > 0 } barcode } ? barcode
        : null;

    /// <summary>The scene id on <paramref name="pane"/>, or <c>null</c>. See <see cref="GetSceneId(MediaDisplayInfo)"/>.</summary>
    public static string GetSceneId(PaneDisplay pane) => GetSceneId(pane?.ContentInfo);

    /// <summary>
    ///   The record to navigate from for a pane.
    ///   <para>This is the scene record named by the pane's scene id when there is one. Otherwise it is the pane's
    ///   record from <see cref="PresentationSceneReader.ResolvePaneRecord"/>.</para>
    /// </summary>
    public static async Task<IMediaRecord> ResolveNavigationRecord(OblaRo.Graphics.Composition.Composition composition, int paneIndex, OblaRo.Data.IRepository repository)
    {
        // A pane with no readable content yields a null id, which falls through to the pane
        // record.
        var sceneId = GetSceneId(PresentationSceneReader.ReadPaneDisplay(composition, paneIndex));
        // A scene id whose record is not a scene record also falls back to the pane record.
        if (sceneId is not null
            && await PresentationSceneReader.ResolveRecord(sceneId, repository) is ISceneRecord scene)
            return scene;
        return await PresentationSceneReader.ResolvePaneRecord(composition, paneIndex, repository);
    }

    /// <summary>
    ///   Finds the scene with the barcode <paramref name="sceneId"/> in the presentation's scene run.
    ///   <para>The current scene is checked first, then the run is searched in order.</para>
    ///   <para>The method reports the run's scene count, the found index (or -1) and whether the run is live. It
    ///   returns <c>false</c> when there is no run or no scene matches.</para>
    /// </summary>
    public static bool TryFindRunScene(
        IPresentationContext presentation, IPresentationHost host, string sceneId, out int sceneCount, out int sceneIndex, out bool isRunning)
    {
        // The out values are set before any early return so callers always see zero, -1 and not
        // running on failure.
        sceneCount = 0;
        sceneIndex = -1;
        isRunning = false;
        if (presentation is null
            || !presentation.TryGetSceneRun(host, out var scenes, out var current, out isRunning))
            return false;
        // The count is reported even when no scene matches, so callers can still judge the run's
        // size.
        sceneCount = scenes.Count;
        // The current scene is tried first because a barcode may occur more than once in a run,
        // and the presented one should win over an earlier duplicate.
        if (current >= 0 && current < scenes.Count && scenes[current].Barcode == sceneId) { sceneIndex = current; return true; }
        // Otherwise the first matching scene in run order is taken.
        for (var i = 0; i < scenes.Count; i++)
            if (scenes[i].Barcode == sceneId) { sceneIndex = i; return true; }
        return false;
    }

    /// <summary>
    ///   Whether the run can step.
    ///   <para>Next needs a live run and a scene after the current one. Previous needs a scene before the current
    ///   one.</para>
    /// </summary>
    public static bool CanStepRun(int sceneCount, int sceneIndex, bool next, bool isRunning) =>
        next ? isRunning && sceneIndex >= 0 && sceneIndex < sceneCount - 1 : sceneIndex > 0;

    /// <summary>
    ///   Shows <paramref name="target"/> from the presentation's scene run. It returns <c>false</c> when there is no run,
    ///   the scene is not in it, or it could not be shown.
    /// </summary>
    public static bool TryShowRunScene(IPresentationContext presentation, IPresentationHost host, ISceneRecord target)
    {
        // Whether the run is live is not checked here, so a jump is attempted in a stopped run
        // too.
        if (presentation is null || !presentation.TryGetSceneRun(host, out var scenes, out _, out _)) return false;
        var index = ScriptScenes.IndexOf(scenes, target);
        // A scene absent from the run gives -1 and never reaches TryShowScene.
        return index >= 0 && presentation.TryShowScene(host, index);
    }
}
