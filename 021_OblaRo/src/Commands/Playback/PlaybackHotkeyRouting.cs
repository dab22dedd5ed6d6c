using OblaRo.Data;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

/// <summary>
/// Transport hotkey routing: when a media presentation is live and the hotkey policy is
/// presentation-aware, play/pause/seek act on the presenting display's media, otherwise
/// on the open editor canvas.
/// </summary>
internal static class PlaybackHotkeyRouting
{
    /// <summary>The presenting display's viewmodel to route to, or <c>null</c> for the open canvas.</summary>
    public static ICanvasViewModel? GetPresentationTarget(ICommandContext ctx)
    {
        // AllowAll keeps hotkeys on the canvas even while presenting.
        if (ctx.AppSettings.Presentation.PlaybackMode == PresentationPlaybackMode.AllowAll)
            return null;

        var presentation = ctx.NavigationService.Presentation;
        if (!presentation.IsPresenting)
            return null;

        // The first presenting display wins. If none is flagged, this gives null and hotkeys fall
        // back to the canvas.
        return presentation.Displays.FirstOrDefault(d => d.IsPresenting);
    }
}
