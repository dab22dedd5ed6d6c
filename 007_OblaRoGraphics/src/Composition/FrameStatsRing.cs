using System.Runtime.CompilerServices;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// The last render passes, owned by the render thread. Added in the pass that just
/// settled, so the ring, its count and its total only ever move on that thread; a
/// consumer takes a <see cref="Snapshot(FrameStats[])"/> to look at a copy without stopping it.
/// </summary>
public sealed class FrameStatsRing(int capacity = FrameStatsRing.DefaultCapacity)
{
    /// <summary>Twenty seconds a frame at the usual refresh rate.</summary>
    public const int DefaultCapacity = 1200;

    /// <summary>How far back a GPU reading may be attached to a frame's stats.</summary>
    public const int GpuLookBack = 64;

    /// <summary>
    /// A capacity of zero or less throws here, so every modulo over the length below has a nonzero
    /// divisor.
    /// </summary>
    private readonly FrameStats[] _entries = capacity > 0
        ? new FrameStats[capacity]
        : throw new ArgumentOutOfRangeException(nameof(capacity));

    private readonly object _gate = new();
    private int _next;
    private int _count;
    private long _total;

    public int Capacity => _entries.Length;

    public int Count
    {
        get { lock (_gate) return _count; }
    }

    public long Total
    {
        get { lock (_gate) return _total; }
    }

    /// <summary>
    /// The newest frame in the ring, or an empty struct when nothing has been added
    /// yet.
    /// </summary>
    public FrameStats Last
    {
        get
        {
            lock (_gate)
            {
                if (_count == 0)
                {
                    return default;
                }

                // Adding the length before the modulo keeps the index non-negative when _next is
                // 0, which wraps to the last slot.
                int lastIndex = (_next - 1 + _entries.Length) % _entries.Length;
                return _entries[lastIndex];
            }
        }
    }

    public void Add(in FrameStats stats)
    {
        lock (_gate)
        {
            _entries[_next] = stats;
            // _next always names the slot the next Add overwrites, which is the oldest pass once
            // the ring is full.
            _next = (_next + 1) % _entries.Length;
            if (_count < _entries.Length)
            {
                _count++;
            }

            _total++;
        }
    }

    /// <summary>
    /// Folds a GPU-only measurement into the frames the recorder just timed. Only
    /// the newest frames, up to <see cref="GpuLookBack"/>, are searched.
    /// </summary>
    public bool TrySetGpuNanoseconds(long timedFrame, long nanoseconds)
    {
        // Zero marks a frame with timings off, so it must never match a stored entry.
        if (timedFrame == 0)
        {
            return false;
        }

        lock (_gate)
        {
            // With 1200 slots and 64 look-back, a frame the recorder answers after 64 newer passes
            // is no longer found and the call returns false.
            int span = Math.Min(_count, GpuLookBack);
            for (int back = 1; back <= span; back++)
            {
                int index = (_next - back + _entries.Length) % _entries.Length;
                if (_entries[index].GpuTimedFrame != timedFrame)
                {
                    continue;
                }

                // Writes into the array slot itself; a copied struct would drop the update.
                _entries[index].GpuNanoseconds = nanoseconds;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The ring in place, oldest first, from however many of its slots hold a pass.
    /// The destination needs a slot for each, so the same array fills whether the ring
    /// has just started or wrapped, without the read allocating.
    /// </summary>
    public int Snapshot(FrameStats[] destination)
    {
        // Checked against capacity, not count, so one buffer sized to the ring serves every call.
        if (destination.Length < _entries.Length)
        {
            throw new ArgumentException("The destination must hold the whole ring.", nameof(destination));
        }

        lock (_gate)
        {
            // Before the first wrap the oldest pass sits at slot 0; afterwards it sits at _next.
            int first = _count < _entries.Length ? 0 : _next;
            int untilEnd = _entries.Length - first;
            // With capacity 1200, full and _next 1000, untilEnd is 200: slots 1000 to 1199 come
            // first, then slots 0 to 999 follow at offset 200.
            if (_count <= untilEnd)
            {
                Array.Copy(_entries, first, destination, 0, _count);
            }
            else
            {
                Array.Copy(_entries, first, destination, 0, untilEnd);
                Array.Copy(_entries, 0, destination, untilEnd, _count - untilEnd);
            }

            return _count;
        }
    }
}
