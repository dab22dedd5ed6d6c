using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Which record a media pane shows: the run's scene when the composition carries its identity, otherwise the record
/// the pane resolves to.
/// </summary>
internal static class PresentedRecord
{
    /// <summary>
    /// Whether the pane shows a designation scene.
    /// </summary>
    public static bool ShowsDesignation( OblaRo.Graphics.Composition.Composition composition, int paneIndex )
    {
        // Reads only the pane's display info, so the check never touches the repository and costs
        // no await.
        MediaType? mediaType = ReadContent( composition, paneIndex )?.MediaType;
        if ( mediaType is not ( MediaType.DesignationScene or MediaType.EndEditDesignationScene ) )
            return false;

        return true;
    }

    public static Task<OblaRo.Models.IMediaRecord> Resolve( OblaRo.Graphics.Composition.Composition composition, int paneIndex,
        IRepository repository ) => Resolve( composition, paneIndex, runScenes: null, runIndex: -1, repository );

    /// <summary>
    /// Precedence: the run's scene found by identity, then the pane's own record, then a stamped
    /// scene whose attachment matches that designation.
    /// </summary>
    public static async Task<OblaRo.Models.IMediaRecord> Resolve( OblaRo.Graphics.Composition.Composition composition, int paneIndex,
        IReadOnlyList<ISceneRecord>? runScenes, int runIndex, IRepository repository )
    {
        MediaDisplayInfo? content = ReadContent( composition, paneIndex );
        ISceneRecord? showing = FindRunScene( content, runScenes, runIndex );
        if ( showing is not null )
            return showing;

        OblaRo.Models.IMediaRecord shown = await PresentationSceneReader.ResolvePaneRecord( composition, paneIndex, repository );
        // Only a designation can be wrapped by a scene; any other record is already what the pane
        // shows.
        if ( shown is not Designation designation )
            return shown;

        string? sceneId = content?.SceneId;
        if ( string.IsNullOrEmpty( sceneId ) )
            return shown;

        // A stamped id whose scene no longer wraps an equivalent designation falls back to the
        // bare designation rather than a stale scene.
        ISceneRecord? scene = await PresentationSceneReader.ResolveRecord( sceneId, repository ) as ISceneRecord;
        return scene?.Attachment?.IsEquivalent( designation ) == true ? scene : shown;
    }

    /// <summary>
    /// The showing-order scene the pane is on, looked up by the identity the composition carries, so an
    /// impeachment's repeated designations cannot pick the wrong one. Null for every other MediaType.
    /// </summary>
    private static ISceneRecord? FindRunScene( MediaDisplayInfo? content, IReadOnlyList<ISceneRecord>? scenes, int index )
    {
        // Only a designation scene with a stamped scene type was placed by a run; anything else
        // resolves through the repository.
        if ( scenes is null || content is not { MediaType: MediaType.DesignationScene, SceneType: not null } )
            return null;

        ISceneRecord? candidate = index >= 0 && index < scenes.Count ? scenes[ index ] : null;
        string? id = content.SceneId;
        // Without an id the run index is the only clue, and it is trusted only when that scene
        // still wraps a designation.
        if ( string.IsNullOrEmpty( id ) )
            return candidate?.Attachment is Designation ? candidate : null;

        // The scene at the run index is checked before the whole run is searched.
        if ( candidate is not null && candidate.Barcode == id )
            return candidate;

        // Repeated designations share media but not barcodes, so the barcode picks the right scene
        // when the index has drifted.
        foreach ( ISceneRecord scene in scenes )
            if ( scene.Barcode == id )
                return scene;

        return null;
    }

    private static MediaDisplayInfo? ReadContent( OblaRo.Graphics.Composition.Composition composition, int paneIndex )
        => PresentationSceneReader.ReadPaneDisplay( composition, paneIndex, null )?.ContentInfo;
}
