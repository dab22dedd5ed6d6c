namespace OblaRo.Services;

/// <summary>
/// Base class of the application's services: observable, asynchronously disposable, with access to the
/// application context. The context is taken lazily, so services and the context may depend on each other.
/// </summary>
public abstract class ServiceBase : AsyncDisposableObject
{
    private readonly Lazy<IOblaRoContext> _oblaRoContext;

    protected ServiceBase(Lazy<IOblaRoContext> oblaRoContext)
    {
        _oblaRoContext = oblaRoContext;
    }

    /// <summary>
    /// Gets the application context; resolved on first use.
    /// </summary>
    protected IOblaRoContext OblaRoContext => _oblaRoContext.Value;
}
