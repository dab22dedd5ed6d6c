namespace OblaRo.Services;

/// <summary>
/// Base class of the services that work on the open case: the case is held through <see cref="CaseContext"/>
/// for the duration of each operation.
/// </summary>
public abstract class CaseScopedService : ServiceBase
{
    protected CaseScopedService(ICaseContextSource caseContext, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        CaseContext = caseContext;
    }

    /// <summary>
    /// Gets the source of the case this service works on.
    /// </summary>
    protected ICaseContextSource CaseContext { get; }
}
