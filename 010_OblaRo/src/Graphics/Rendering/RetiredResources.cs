/*
 * Defers disposal of resources retired during rendering until the start of the next outermost
 * frame, all on the dispatcher's thread. Frames may nest, and a depth counter makes only the
 * outermost BeginFrame drain. The optional prepare callback runs once before each non-empty batch
 * is released.
 */
using OblaRo.Logging;
using OblaRo.Threading;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Kerää hylätyt resurssit ja vapauttaa ne dispatcher-säikeellä uloimman kehyksen alussa.
/// </summary>
public sealed class RetiredResources(IDispatcher dispatcher, Action prepare = null) : Disposable
{
    private readonly IDispatcher _dispatcher = dispatcher;
    private readonly Action _prepare = prepare;
    private readonly List<IDisposable> _retired = [];
    private int _frameDepth;

    /// <summary>
    /// Merkitsee resurssin vapautettavaksi. Jos tämä on jo hävitetty, resurssi vapautetaan heti.
    /// </summary>
    public void Retire(IDisposable resource)
    {
        if (resource == null) return;

        // Throws when called off the dispatcher's thread, because the list has no locking.
        DispatcherExtensions.ThrowIfNotSynchronized(_dispatcher);

        if (IsDisposed)
        {
            Release(resource);
            return;
        }

        _retired.Add(resource);
    }

    /// <summary>
    /// Aloittaa kehyksen; uloimman kehyksen alussa kertyneet resurssit vapautetaan.
    /// </summary>
    public void BeginFrame()
    {
        DispatcherExtensions.ThrowIfNotSynchronized(_dispatcher);

        // The post-increment compares the old depth: BeginFrame at depth 0 drains and moves to 1,
        // while a nested call moves to 2 without draining.
        if (_frameDepth++ == 0)
            Drain();
    }

    public void EndFrame()
    {
        DispatcherExtensions.ThrowIfNotSynchronized(_dispatcher);

        // Extra EndFrame calls leave the depth at 0 instead of going negative.
        if (_frameDepth > 0)
            _frameDepth--;
    }

    private void Drain()
    {
        if (_retired.Count == 0) return;

        // A failing prepare is logged, and the batch is still released.
        try
        {
            _prepare?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Graphics, true);
        }

        foreach (var resource in _retired)
            Release(resource);

        _retired.Clear();
    }

    private static void Release(IDisposable resource)
    {
        // Each Dispose failure is logged, so one bad resource does not stop the rest of the batch.
        try
        {
            resource.Dispose();
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Graphics, true);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // Only an explicit dispose releases what is left; the finalizer path leaves the list
        // untouched.
        if (!disposing)
            return;

        _frameDepth = 0;
        Drain();
    }
}
