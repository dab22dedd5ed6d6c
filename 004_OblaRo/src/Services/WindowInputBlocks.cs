/*
 * Reference-counts input blocks per window. The first Acquire for a window creates the block
 * through the supplied factory, later calls only raise its count, and the block is disposed once
 * the last handle releases it.
 */
using OblaRo.Utils;

namespace OblaRo.Services;

internal sealed class WindowInputBlocks<TWindow> where TWindow : class
{
    public IDisposable Acquire(TWindow window, Func<IDisposable> block)
    {
        if (_entries.TryGetValue(window, out var entry))
        {
            entry.Count++;
        }
        else
        {
            entry = new Entry(block());
            _entries.Add(window, entry);
        }

        return new DeferredAction(() => Release(window, entry));
    }

    public int GetCount(TWindow window)
    {
        return _entries.TryGetValue(window, out var entry)
            ? entry.Count
            : 0;
    }

    private void Release(TWindow window, Entry entry)
    {
        // The count reaches zero only for the last holder; the window entry is then removed before
        // the block is disposed.
        if (--entry.Count > 0)
        {
            return;
        }

        _entries.Remove(window);
        entry.Block?.Dispose();
    }

    private readonly Dictionary<TWindow, Entry> _entries =
        new(ReferenceEqualityComparer.Instance);

    private sealed class Entry(IDisposable? block)
    {
        public int Count { get; set; } = 1;

        public IDisposable? Block { get; } = block;
    }
}
