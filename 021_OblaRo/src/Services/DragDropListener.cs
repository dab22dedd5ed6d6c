/*
 * Base listener that exposes drag-over, dropping and dropped events. Subclasses detect platform
 * drag activity and report it through the protected Raise methods, which do nothing when no
 * handler is attached. It is registered per dependency, so each consumer gets its own listener and
 * its own event subscribers.
 */
namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDragDropListener))]
public abstract class DragDropListener : ServiceBase, IDragDropListener
{
    protected DragDropListener(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
    }
    public event EventHandler<DragDropEventArgs> DragOver;
    public event EventHandler<DragDropEventArgs> Dropping;
    public event EventHandler<DragDropEventArgs> Dropped;

    protected void RaiseDragOver(DragDropEventArgs args)
    {
        DragOver?.Invoke(this, args);
    }

    protected void RaiseDropping(DragDropEventArgs args)
    {
        Dropping?.Invoke(this, args);
    }

    protected void RaiseDropped(DragDropEventArgs args)
    {
        Dropped?.Invoke(this, args);
    }
    protected abstract bool IsDragging { get; }
    protected abstract bool IsDropping { get; }
}
