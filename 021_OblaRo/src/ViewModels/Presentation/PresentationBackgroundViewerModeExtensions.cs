using OblaRo.Settings;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// Presentation-layer policy for when Presentation Background media should play,
/// following <see cref="PresentationBackgroundViewerMode"/> against the live
/// presentation state.
/// </summary>
public static class PresentationBackgroundViewerModeExtensions
{
    /// <summary>
    /// Whether the configured mode plays for the given presentation state.
    /// </summary>
    public static bool ShowsInViewer(
        this PresentationBackgroundViewerMode viewerMode,
        PresentationMode presentationMode)
    {
        // Any mode other than the two listed, including an undefined value, plays in every state.
        return viewerMode switch
        {
            PresentationBackgroundViewerMode.WhenPresenting => presentationMode != PresentationMode.PreviewPresentation,
            PresentationBackgroundViewerMode.WhenOnAir => presentationMode == PresentationMode.OnAir,
            _ => true,
        };
    }
}
