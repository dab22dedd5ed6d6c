namespace OblaRo.Presentation.Composition;

// Why the engine moved, named for the Transitions panel's vocabulary.
public enum TransitionOccasion
{
    /// <summary>
    /// Each value names the occasion as the Transitions panel shows it.
    /// </summary>
    SceneEntrance,
    FirstSceneOverContent,
    LinkedMediaShowHide,
    DockGlide,
    AdHocShow,
    LinkedPanePaging,
    PaneLoad,
    AuthoredCalloutGrow,
    DrawnCalloutGrow,

    /// <summary>
    /// A tool's complete cue for a Scene entrance or a Scene-to-Scene move.
    /// </summary>
    OnAirBoundary
}
