/*
 * Defines the attach, update and detach lifecycle of an effect renderer, with subclasses filling
 * in the virtual hooks. Each step runs under SyncLock. The _updating counter is above zero during
 * attach, detach and update, and any Update call that gets the lock during that time returns
 * without doing any work. Attach runs one Update after releasing its lock. OnUpdated runs only
 * when OnUpdating returns true.
 */
using System.Threading;
using System.Windows.Media;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Controls.Drawing;

public abstract class EffectRendererBase : IHasOwner<CanvasDrawingVisual>, IHasDispatcher
{
    private int _updating;

    protected EffectRendererBase(CanvasDrawingVisual owner)
    {
        Owner = owner;
        // Effects apply to the owner's Background until a subclass replaces Target.
        Target = Owner.Background;
    }

    public void Attach()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            Guard.IsFalse(IsAttached);

            _updating++;

            OnAttaching();
            // Set between the hooks, so OnAttaching sees the renderer as detached and OnAttached
            // sees it as attached.
            IsAttached = true;
            OnAttached();

            _updating--;
        }

        // Runs outside the lock and after _updating is back to zero, so this first update is not
        // skipped.
        Update();
    }

    public void Detach()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            Guard.IsTrue(IsAttached);

            _updating++;

            OnDetaching();
            IsAttached = false;
            OnDetached();

            _updating--;
        }
    }

    public void Update()
    {
        using var _ = TimedLocker.Lock(SyncLock);

        // Don't update if we're already updating, or
        // we're not attached to canvas
        if (IsUpdating || !IsAttached)
            return;

        _updating++;

        if (OnUpdating())
        {
            OnUpdated();
        }

        _updating--;
    }

    public override string ToString() => this.ToDiagnostic(Target);

    protected virtual void OnAttaching() { }
    protected virtual void OnAttached() { }
    protected virtual void OnDetaching() { }
    protected virtual void OnDetached() { }
    protected virtual bool OnUpdating() => false;
    protected virtual void OnUpdated() { }

    protected object SyncLock { get; } = new();
    protected ContainerVisual? Target { get; set; }
    public IDispatcher? Dispatcher => ((IHasDispatcher)Owner)?.Dispatcher;
    public bool IsAttached { get; private set; }
    public CanvasDrawingVisual Owner { get; }
    object IHasOwner.Owner => Owner;
    public bool IsMaskRequired { get; protected set; }
    public Thickness MaskPadding { get; protected set; }

    private bool IsUpdating => _updating > 0;
}
