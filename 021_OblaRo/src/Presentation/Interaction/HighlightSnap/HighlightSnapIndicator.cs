using OblaRo.Graphics.Composition;
using OblaRo.Services.TextRecognition;
using OblaRo.Settings;

namespace OblaRo.Presentation.Interaction.HighlightSnap;

/// <summary>
/// What the highlight handler's passive "Snap To …" indicator should show next to the pointer.
/// </summary>
/// <remarks>
/// Separate from <see cref="HighlightSnapResolution"/> on purpose: that type is a pure
/// resolver verdict with no UI vocabulary, and the indicator also has to say *why* there is
/// nothing to snap to yet — "Reading the page…", "no text here" — rather than simply
/// appearing blank while a read is still in flight.
/// </remarks>
public sealed record HighlightSnapIndicator(HighlightSnapIndicatorState State, string? Caption)
{
    /// <summary>
    /// One shared hidden instance; record equality still makes a freshly built hidden value compare
    /// equal to it.
    /// </summary>
    public static HighlightSnapIndicator Hidden { get; } =
        new(HighlightSnapIndicatorState.Hidden, Caption: null);

    /// <summary>Whether the indicator shows anything at all.</summary>
    public bool IsVisible => State != HighlightSnapIndicatorState.Hidden;

    /// <summary>Whether the indicator is shown dimmed because nothing can be snapped to yet.</summary>
    public bool IsDimmed => State is HighlightSnapIndicatorState.Waiting
        or HighlightSnapIndicatorState.Reading
        or HighlightSnapIndicatorState.Unavailable;

    /// <summary>
    /// Decides what the indicator shows for the current tool, mode, and the latest word
    /// read the coordinator has published.
    /// </summary>
    /// <param name="featureOn">The workspace's "Snap to Words" toggle.</param>
    /// <param name="tool">Which presentation tool owns the pointer right now.</param>
    /// <param name="mode">The configured snap affordance (<see cref="HighlightSnapMode"/>).</param>
    /// <param name="latest">
    /// The latest word read status, or <see langword="null"/> when nothing is wired to
    /// answer; both that and a status that was never requested mean the same thing here.
    /// </param>
    public static HighlightSnapIndicator For(
        bool featureOn,
        PresentationTool tool,
        HighlightSnapMode mode,
        PageWordsStatus? latest)
    {
        // Any one of these switches hides the indicator outright, before the read status is looked
        // at.
        if (!featureOn || tool != PresentationTool.Highlight || mode == HighlightSnapMode.None)
            return Hidden;

        // The caption names the mode through its enum name, so renaming a HighlightSnapMode member
        // changes the text the user sees.
        var prefix = $"Snap To {mode}";

        // A null status and the shared NotRequested instance are both treated as "never asked";
        // the check is by reference, so an equal but separate NotRequested-like status falls
        // through to the switch.
        if (latest is null || ReferenceEquals(latest, PageWordsStatus.NotRequested))
            return new(HighlightSnapIndicatorState.Waiting, $"{prefix}: move over a page to read it.");

        // Arm order matters: the zero-word Ready arm must stay above the general Ready arm, or an
        // empty page would read "0 words". Any state other than Reading or Ready, including ones
        // added later, lands in Unavailable.
        return latest.State switch
        {
            PageWordsState.Reading => new(
                HighlightSnapIndicatorState.Reading,
                $"{prefix}: reading the page…"),
            PageWordsState.Ready when latest.WordCount == 0 => new(
                HighlightSnapIndicatorState.Ready,
                $"{prefix}: no text on this page."),
            PageWordsState.Ready => new(
                HighlightSnapIndicatorState.Ready,
                $"{prefix} ready: {latest.WordCount} words from {(latest.Source == PageWordsSource.TextLayer ? "the text layer" : "OCR")}."),
            _ => new(
                HighlightSnapIndicatorState.Unavailable,
                $"{prefix} is not available here: {latest.Reason}"),
        };
    }
}
