
namespace OblaRo.Graphics.Composition;

/// <summary>
///     Messages produced asynchronously and consumed on the render thread.
/// </summary>
public abstract record HostMessage
{
    /// <summary>Messages with the same non-null key coalesce to the latest.</summary>
    public virtual object? CoalesceKey { get; } = null;

    /// <summary>High-priority messages are never dropped under overflow.</summary>
    public virtual HostMessagePriority Priority { get; } = HostMessagePriority.Normal;
}

/// <summary>
///     Thread-safe bounded queue with <i>latest-wins</i> coalescing.
///     Designed to be filled from background threads and drained inside
///     <see cref="Hosting.Host" />.<see cref="Hosting.Host.RenderFrame" />.
/// </summary>
internal sealed class HostMessageQueue(int capacity = 256)
{
    private readonly Dictionary<object, LinkedListNode<HostMessage>> _coalesced = new();
    private readonly object _gate = new();
    private readonly LinkedList<HostMessage> _items = new();

    /// <summary>Number of messages currently pending.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _items.Count;
            }
        }
    }

    /// <summary>Queues a message, coalescing with any pending message sharing the same key.</summary>
    public void Post(HostMessage message)
    {
        lock (_gate)
        {
            // Coalesce latest-wins when a key'd message is already pending.
            if (message.CoalesceKey is { } key && _coalesced.TryGetValue(key, out LinkedListNode<HostMessage>? existing))
            {
                // The node keeps its original position, so the newest message is delivered at the
                // slot of the first one posted with that key, and Count does not grow.
                existing.Value = message;
                return;
            }

            LinkedListNode<HostMessage> node = _items.AddLast(message);

            if (message.CoalesceKey is { } newKey)
            {
                // Registering the node lets later posts with this key overwrite it in place until
                // it is drained or dropped.
                _coalesced[newKey] = node;
            }

            // Enforce the capacity cap not for backpressure (callers never block)
            // but so a misbehaving producer can't grow the queue without bound.
            // The oldest droppable message is discarded; High-priority messages
            // are carried forward until the next frame's drain.
            if (_items.Count > capacity)
            {
                // A post adds at most one node, so one drop restores the cap. With capacity 2 and
                // two High messages pending, a new Normal message is itself the one dropped.
                DropOldestDroppable();
            }
        }
    }

    /// <summary>Transfers up to <paramref name="maxPerFrame" /> messages into <paramref name="into" />. Returns the count drained.</summary>
    public int Drain(List<HostMessage> into, int maxPerFrame)
    {
        // A zero or negative budget returns without taking the lock and leaves the queue
        // untouched.
        if (maxPerFrame <= 0)
        {
            return 0;
        }

        lock (_gate)
        {
            int drained = 0;
            LinkedListNode<HostMessage>? node = _items.First;

            while (node is not null && drained < maxPerFrame)
            {
                // Next is read before Remove because removing a node detaches it from its
                // neighbours.
                LinkedListNode<HostMessage>? next = node.Next;

                into.Add(node.Value);

                if (node.Value.CoalesceKey is { } key)
                {
                    // Clearing the key means a post after this drain queues a fresh node instead
                    // of overwriting a delivered message.
                    _coalesced.Remove(key);
                }

                _items.Remove(node);
                drained++;
                node = next;
            }

            return drained;
        }
    }

    private void DropOldestDroppable()
    {
        LinkedListNode<HostMessage>? node = _items.First;

        while (node is not null)
        {
            if (node.Value.Priority != HostMessagePriority.High)
            {
                if (node.Value.CoalesceKey is { } key)
                {
                    // Without this, the key would still map to a node no longer in the list.
                    _coalesced.Remove(key);
                }

                _items.Remove(node);
                return;
            }

            node = node.Next;
        }
        // All messages are High-priority never drop critical messages.
    }
}
