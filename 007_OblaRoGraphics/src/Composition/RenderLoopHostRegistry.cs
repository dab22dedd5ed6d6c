/*
 * Keeps a process-wide set of render-loop hosts through weak references, so being registered does
 * not keep a host alive. Register, Unregister and the Hosts getter each take the one lock and drop
 * entries whose targets were collected. Hosts hands out a copy rather than the live list. Register
 * and Unregister raise Changed only after releasing the lock.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.Graphics.Composition
{
    /// <summary>
    /// Registry that tracks all active render-loop hosts.
    /// </summary>
    public static class RenderLoopHostRegistry
    {
        /// <summary>
        /// Entries whose hosts were collected stay here until Prune or Unregister removes them.
        /// </summary>
        private static readonly List<WeakReference<IRenderLoopHost>> _hosts = [];
        private static readonly object _gate = new();

        /// <summary>
        /// Raised (on the thread that called Register/Unregister) whenever the
        /// set of registered hosts changes.
        /// </summary>
        public static event EventHandler? Changed;

        /// <summary>
        /// Registers a render-loop host.
        /// </summary>
        public static void Register(IRenderLoopHost host)
        {
            lock (_gate)
            {
                Prune();
                foreach (var weak in _hosts)
                {
                    // Duplicates are found by reference equality, so registering the same host
                    // twice returns early without raising Changed.
                    if (weak.TryGetTarget(out var existing) && existing == host)
                        return;
                }
                _hosts.Add(new WeakReference<IRenderLoopHost>(host));
            }
            // Handlers run outside the lock, so they do not execute while holding _gate.
            Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Unregisters a render-loop host.
        /// </summary>
        public static void Unregister(IRenderLoopHost host)
        {
            bool changed = false;
            lock (_gate)
            {
                for (var i = _hosts.Count - 1; i >= 0; i--)
                {
                    // Collected entries are removed here too and count as a change, so Changed can
                    // fire even for a host that was never registered.
                    if (!_hosts[i].TryGetTarget(out var target) || target == host)
                    {
                        _hosts.RemoveAt(i);
                        changed = true;
                    }
                }
            }
            if (changed) Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Snapshot of the currently-alive registered hosts.
        /// </summary>
        public static IReadOnlyList<IRenderLoopHost> Hosts
        {
            get
            {
                lock (_gate)
                {
                    Prune();
                    // A new list is built on each call, so later registrations do not show up in a
                    // snapshot already returned.
                    var list = new List<IRenderLoopHost>(_hosts.Count);
                    foreach (var weak in _hosts)
                    {
                        if (weak.TryGetTarget(out var host))
                            list.Add(host);
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Callers must hold _gate. The loop walks backward so that RemoveAt does not shift indices
        /// still to be visited.
        /// </summary>
        private static void Prune()
        {
            for (var i = _hosts.Count - 1; i >= 0; i--)
            {
                if (!_hosts[i].TryGetTarget(out _))
                    _hosts.RemoveAt(i);
            }
        }
    }
}
