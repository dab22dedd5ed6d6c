using OblaRo.Graphics.Composition;
using OblaRo.Logging;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Releases media a composition points at that is no longer on disk, before a scene is shown.
/// </summary>
internal static class StaleMediaCheck
{
    public static async Task ReleaseStaleMediaForShow( this ICompositionHost host,
        OblaRo.Graphics.Composition.Composition composition )
    {
        try
        {
            // Any failure here, including one from the host, is caught so the show proceeds with
            // the composition unchanged.
            await host.ReleaseStaleMedia( composition );
        }
        catch ( Exception ex )
        {
            // Showing a scene comes ahead of keeping media around: a failed check must not stop the take.
            Log.Warning( "Checking a shown scene's media against the disk failed; showing it as it is.",
                LogAspect.Navigation, ex.ToString() );
        }
    }
}
