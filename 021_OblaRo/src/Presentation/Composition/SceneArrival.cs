namespace OblaRo.Presentation.Composition;

// How the transition engine reached the new Scene.
public enum SceneArrival
{
    /// <summary>
    /// SameScene marks arriving where the engine already was.
    /// </summary>
    NewRun,
    GoToScene,
    Previous,
    SameScene
}
