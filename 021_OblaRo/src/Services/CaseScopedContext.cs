/*
 * Abstract base that forwards the shared context to ContextBase and keeps a case context for
 * subclasses.
 */
namespace OblaRo.Services;

public abstract class CaseScopedContext : ContextBase
{
    protected CaseScopedContext(ICaseContext caseContext, IOblaRoContext oblaRoContext) : base(oblaRoContext)
    {
        this.CaseContext = caseContext;
    }

    protected ICaseContext CaseContext { get; }
}
