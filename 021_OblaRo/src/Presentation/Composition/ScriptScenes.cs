using OblaRo.Models;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// The scenes of a script and the stepping between them.
/// </summary>
public static class ScriptScenes
{
    /// <summary>
    /// The scenes of the script, in the order it plays them.
    /// </summary>
    public static IReadOnlyList<ISceneRecord> GetScenes( IScriptRecord script )
        => script.Children.ReadOnly.OfType<ISceneRecord>().ToList();

    /// <summary>
    /// The index of the scene, by reference or else by equivalence, or -1.
    /// </summary>
    public static int IndexOf( IReadOnlyList<ISceneRecord> scenes, ISceneRecord scene )
    {
        // Reference matches are tried first so that, among equivalent scenes, the exact instance
        // wins.
        for ( int i = 0; i < scenes.Count; i++ )
            if ( ReferenceEquals( scenes[ i ], scene ) ) return i;

        for ( int i = 0; i < scenes.Count; i++ )
            if ( scenes[ i ].IsEquivalent( scene ) ) return i;

        return -1;
    }

    /// <summary>
    /// True when the scene is a designation whose deposition has no media file on disk.
    /// </summary>
    public static bool IsTextOnly( ISceneRecord scene )
        => scene.Attachment is Designation { Parent: { } deposition } && !deposition.TryFindExistingMediaPath( out _ );

    /// <summary>
    /// The first scene of the auto-advancing text-only group the scene at the index is in, or the index itself for a
    /// scene that has media.
    /// </summary>
    public static int GroupLeaderIndex( IReadOnlyList<ISceneRecord> scenes, int index )
    {
        // With no scenes the index is returned unclamped but never negative.
        if ( scenes.Count == 0 ) return Math.Max( 0, index );
        index = Math.Clamp( index, 0, scenes.Count - 1 );

        if ( !IsTextOnly( scenes[ index ] ) )
            return index;

        // Walks back while the previous scene is text-only and auto-advances into this one; a
        // text-only scene that stops ends the earlier group.
        while ( index > 0 && IsTextOnly( scenes[ index - 1 ] ) && AutoAdvances( scenes[ index - 1 ] ) )
            index--;

        return index;
    }

    /// <summary>
    /// The text only scenes of the group the leader is in.
    /// </summary>
    public static IReadOnlyList<ISceneRecord> GetTextOnlyGroup( IReadOnlyList<ISceneRecord> scenes, int leaderIndex )
    {
        var group = new List<ISceneRecord>();
        for ( int i = Math.Max( 0, leaderIndex ); i < scenes.Count; i++ )
        {
            ISceneRecord scene = scenes[ i ];
            if ( !IsTextOnly( scene ) ) break;

            group.Add( scene );
            // The scene that does not auto-advance closes the group but is still part of it.
            if ( !AutoAdvances( scene ) ) break;
        }

        return group;
    }

    /// <summary>
    /// Where a scene that survives a run change goes, by its identity, or failing that the position just before the
    /// next scene that survived.
    /// </summary>
    /// <remarks>
    /// When no later scene survived either, the result is the last position of the new order.
    /// </remarks>
    public static int IndexAfterChange( IReadOnlyList<ISceneRecord> before, IReadOnlyList<ISceneRecord> after,
        int index, out bool survived )
    {
        survived = false;
        if ( index < 0 || index >= before.Count ) return -1;

        int kept = IndexOf( after, before[ index ] );
        if ( kept >= 0 )
        {
            survived = true;
            return kept;
        }

        for ( int i = index + 1; i < before.Count; i++ )
        {
            int next = IndexOf( after, before[ i ] );
            // The lost scene sits just before the next survivor; if that survivor is now first
            // this gives -1.
            if ( next >= 0 ) return next - 1;
        }

        // For an empty new order this is -1 as well.
        return after.Count - 1;
    }

    /// <summary>
    /// True when a hidden designation script lost all of its scenes in a run change.
    /// </summary>
    public static bool IsRemovedImpeachment( IScriptRecord script, IReadOnlyList<ISceneRecord> before,
        IReadOnlyList<ISceneRecord> after )
        => script is DesignationScript { IsHidden: true } && before.Count > 0 && after.Count == 0;

    /// <summary>
    /// Steps an elapsed time across scene boundaries, setting the target scene and the time within it.
    /// </summary>
    /// <remarks>
    /// A scene's length is its duration plus its hold.
    /// </remarks>
    public static bool StepAcrossScenes( IReadOnlyList<ISceneRecord> scenes, int index, TimeSpan elapsed, TimeSpan delta,
        out int targetIndex, out TimeSpan targetElapsed )
    {
        static TimeSpan Length( ISceneRecord scene )
            => scene.Duration + scene.HoldAfterEnd;

        // Every early return leaves the position unmoved.
        targetIndex = index;
        targetElapsed = elapsed;
        if ( scenes.Count == 0 || index < 0 || index >= scenes.Count ) return false;

        TimeSpan e = elapsed + delta;
        int i = index;

        // Forward steps stop at the last scene so the overflow stays in it. Example: lengths 5s
        // and 3s, elapsed 4s plus 6s gives scene 1 at 5s, then clamped to its duration.
        while ( e >= Length( scenes[ i ] ) && i < scenes.Count - 1 )
        {
            e -= Length( scenes[ i ] );
            i++;
        }

        // Backward steps add the earlier scene's full length including hold, landing in its hold
        // if needed before clamping.
        while ( e < TimeSpan.Zero && i > 0 )
        {
            i--;
            e += Length( scenes[ i ] );
        }

        if ( e < TimeSpan.Zero ) e = TimeSpan.Zero;
        // Time is clamped to the duration, not the length, so a position is never left inside the
        // hold.
        if ( e > scenes[ i ].Duration ) e = scenes[ i ].Duration;

        targetIndex = i;
        targetElapsed = e;
        // True only when the scene changed; a move within the same scene reports false.
        return i != index;
    }

    /// <summary>
    /// A scene without attributes counts as auto-advancing.
    /// </summary>
    private static bool AutoAdvances( ISceneRecord scene )
        => scene.Attributes?.IsAutoAdvance ?? true;
}
