using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Settings;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Whether and how a motion runs, and how long it lasts.
/// </summary>
public readonly record struct TransitionDecision(
    bool Runs,
    TimeSpan Duration,
    PresentationTransitionKind? Kind)
{
    /// <summary>
    /// The default has Runs false, a zero duration and no kind, which is exactly what a transition
    /// that does not run should report.
    /// </summary>
    public static TransitionDecision None => default;

    /// <summary>
    /// The engine's scene transition, or null when the transition does not run.
    /// </summary>
    public SceneTransition? ToSceneTransition()
    {
        if (Runs is false)
        {
            return null;
        }

        // Only a decision that carries a kind can become a scene transition, and the dock glide
        // and the callout grows never carry one.
        if (Kind is not { } kind)
        {
            throw new InvalidOperationException(
                "This transition has no kind (a glide or a grow): it is not a scene transition.");
        }

        return new SceneTransition(Duration);
    }

    /// <summary>The engine's transition, or null when the transition does not run.</summary>
    public Transition? ToTransition(
        Easing easing = default,
        TransitionKind patch = default)
    {
        if (Runs is false)
        {
            return null;
        }

        return new Transition(Duration, easing, patch);
    }
}

public static class TransitionPolicies
{
    /// <summary>
    /// This is never read in the code shown here.
    /// </summary>
    private const bool HiddenSettingsNeedTheirBox = true;

    /// <summary>
    /// Whether the motion runs, for how long, and with which kind.
    /// </summary>
    public static TransitionDecision Decide(
        ICanvasSettings settings,
        TransitionOccasion occasion)
    {
        // A motion that does not run reports no duration and no kind, so every caller can check
        // Runs alone.
        if (Runs(settings, occasion) is false)
        {
            return TransitionDecision.None;
        }

        // Whatever the settings say, the duration is held between the transition minimum and
        // maximum.
        return new TransitionDecision(
            Runs: true,
            Duration: settings.TransitionDuration.Constrain(
                Constants.TransitionDurationMinimum,
                Constants.TransitionDurationMaximum),
            Kind: HasKind(occasion) ? settings.PresentationTransitionKind : null);
    }

    // Every occasion is named; a new one is decided here and nowhere else.
    private static bool Runs(
        ICanvasSettings settings,
        TransitionOccasion occasion) => occasion switch
    {
        TransitionOccasion.SceneEntrance
            or TransitionOccasion.LinkedMediaShowHide
            or TransitionOccasion.DockGlide => settings.UseSceneTransitions,
        TransitionOccasion.FirstSceneOverContent
            => settings.UseFirstSceneTransition && settings.UseSceneTransitions,
        TransitionOccasion.AdHocShow
            or TransitionOccasion.LinkedPanePaging
            or TransitionOccasion.PaneLoad
            or TransitionOccasion.AuthoredCalloutGrow
            or TransitionOccasion.DrawnCalloutGrow => settings.UseMediaTransitions,
        TransitionOccasion.OnAirBoundary
            => settings.UseOnAirTransitions && settings.UseSceneTransitions,
        _ => throw new ArgumentOutOfRangeException(nameof(occasion), occasion, null)
    };

    /// <summary>
    /// Whether a scene arrival transitions, and how.
    /// </summary>
    public static SceneTransition? ForArrival(
        ICanvasSettings settings,
        SceneArrival arrival) => arrival switch
    {
        SceneArrival.NewRun => Decide(settings, TransitionOccasion.FirstSceneOverContent).ToSceneTransition(),
        SceneArrival.GoToScene or SceneArrival.Previous => Decide(settings, TransitionOccasion.SceneEntrance).ToSceneTransition(),
        SceneArrival.SameScene => null,
        _ => throw new ArgumentOutOfRangeException(nameof(arrival), arrival, null)
    };

    /// <summary>
    /// This is parsed as "not one of the three": the dock glide and both callout grows carry no
    /// kind, and every other occasion takes the settings' kind.
    /// </summary>
    private static bool HasKind(TransitionOccasion occasion) =>
        occasion is TransitionOccasion.DockGlide
            or TransitionOccasion.AuthoredCalloutGrow
            or TransitionOccasion.DrawnCalloutGrow is false;
}
