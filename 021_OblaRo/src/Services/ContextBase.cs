namespace OblaRo.Services;

/// <summary>
/// Base class of the contexts that bundle the services a group of classes (commands, view models, media,
/// data) uses, over the application context.
/// </summary>
public abstract class ContextBase : ObservableObject
{
    protected ContextBase(IOblaRoContext oblaRoContext)
    {
        OblaRoContext = oblaRoContext;
    }

    /// <summary>
    /// Gets the application context.
    /// </summary>
    protected IOblaRoContext OblaRoContext { get; }
}
