using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Carries a scene's identity across a composition rebuild.
/// </summary>
internal static class SceneIdentity
{
    /// <summary>
    /// Records the scene the pane at <paramref name="shownIndex"/> shows on its record, so a rebuild carries it.
    /// </summary>
    public static NavigationHintList Stamp( NavigationHintList list, int shownIndex,
        OblaRo.Models.ISceneRecord? scene )
    {
        // An out-of-range index or a hint without display info leaves the list as it is, returning
        // the same instance.
        if ( scene is null || list.GetHint( shownIndex ) is not { DisplayInfo: { } content } )
            return list;

        MediaDisplayInfo stamped = content with { SceneType = scene.MediaType };

        // A phantom is a wrapper, not an identity.
        if ( !scene.IsPhantom && scene.Parent is { IsPhantom: false } && !string.IsNullOrWhiteSpace( scene.Barcode ) )
        {
            // The id is stamped only for a real scene under a real parent with a barcode;
            // otherwise only the scene type is kept.
            stamped = stamped with { SceneId = scene.Barcode };
        }

        return new NavigationHintList( list.Items.SetItem( shownIndex, list.GetHint( shownIndex )! with { DisplayInfo = stamped } ) );
    }

    /// <summary>
    /// Carries the identity stamped on the previous composition into a freshly built one: in each list, the first
    /// unstamped hint that shows the same media takes the stamp.
    /// </summary>
    public static OblaRo.Graphics.Composition.Composition Carry( OblaRo.Graphics.Composition.Composition fresh,
        OblaRo.Graphics.Composition.Composition previous )
    {
        NavigationHints hints = fresh.NavigationHints;

        for ( int i = 0; i < hints.Lists.Length; i++ )
        {
            OblaRo.Graphics.Composition.MediaDisplayInfo? stamped = FindStamped( previous.NavigationHints.GetList( i ) );
            if ( stamped is null ) continue;

            NavigationHintList list = hints.Lists[ i ];
            for ( int h = 0; h < list.Items.Length; h++ )
            {
                NavigationHint hint = list.Items[ h ];
                OblaRo.Graphics.Composition.MediaDisplayInfo? content = hint.DisplayInfo;
                // Hints already stamped are skipped, so each stamp lands on at most one hint and
                // earlier stamps are never overwritten.
                if ( content is null || content.SceneId is not null || content.SceneType is not null )
                    continue;

                if ( content.MediaId != stamped.MediaId )
                    continue;

                hints = hints.SetList( i, new NavigationHintList( list.Items.SetItem( h,
                    hint with { DisplayInfo = content with { SceneId = stamped.SceneId, SceneType = stamped.SceneType } } ) ) );
                // Only the first matching hint in a list takes the stamp.
                break;
            }
        }

        // Returning the same instance when nothing changed lets callers detect a no-op by
        // reference.
        return ReferenceEquals( hints, fresh.NavigationHints ) ? fresh : fresh with { NavigationHints = hints };
    }

    /// <summary>The stamped designation the list shows, if any.</summary>
    private static OblaRo.Graphics.Composition.MediaDisplayInfo? FindStamped( NavigationHintList? list )
    {
        if ( list is null ) return null;

        foreach ( NavigationHint hint in list.Items )
        {
            // Either an id or a scene type counts as stamped, matching what Stamp writes.
            if ( hint.DisplayInfo is { } content && ( content.SceneId is { Length: > 0 } || content.SceneType is not null ) )
                return content;
        }

        return null;
    }
}
