/*
 * Measures the GPU time of frame work with a ring of timer queries, called through raw function
 * pointers fetched from the context, so desktop GL and GLES with the disjoint-timer extension
 * share the same code. Begin and End bracket one frame each on the context's thread. Begin first
 * polls for finished queries, and slots are reused in issue order, tracked by the ever-growing
 * _issued and _polled counters. Finished results go into a locked queue with the frame's tag, and
 * TryTakeResolved hands them out oldest first.
 */
using Silk.NET.OpenGL;

namespace OblaRo.Graphics.Rendering;

public sealed partial class GlFrameTimer : IDisposable
{
    /// <summary>
    /// Size of the query ring: at most this many frames can be in flight without being read, so
    /// Begin returns 0 once the GPU lags this far behind.
    /// </summary>
    private const int QueryCount = 8;
    private const uint TimeElapsed = 0x88BF;
    private const uint QueryResult = 0x8866;             // GL_QUERY_RESULT
    private const uint QueryResultAvailable = 0x8867;    // GL_QUERY_RESULT_AVAILABLE
    private const uint GpuDisjoint = 0x8FBB;

    private readonly GL _gl;
    private readonly bool _disjointAware;
    /// <summary>
    /// Entry points resolved in TryCreate: the EXT-suffixed functions on GLES and the unsuffixed
    /// ones on desktop GL. _gl itself is used only for the disjoint check in Poll.
    /// </summary>
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint*, void> _genQueries;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint*, void> _deleteQueries;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint, void> _beginQuery;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, void> _endQuery;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint, uint*, void> _getQueryObjectuiv;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint, ulong*, void> _getQueryObjectui64v;

    private readonly uint[] _ids = new uint[QueryCount];
    /// <summary>
    /// Tag of the frame each slot last timed, read back by Poll when that slot's result arrives.
    /// </summary>
    private readonly long[] _tags = new long[QueryCount];
    /// <summary>
    /// Filled by Poll and emptied by TryTakeResolved, and every access holds _resolvedGate.
    /// </summary>
    private readonly Queue<(long Tag, long Nanoseconds)> _resolved = new();
    private readonly object _resolvedGate = new();

    /// <summary>
    /// _issued counts ended queries and _polled counts those read back. Both only grow, so slot =
    /// count % QueryCount and _issued - _polled is the number in flight. _nextTag hands out tags
    /// from 1 up, leaving 0 for untimed frames.
    /// </summary>
    private long _issued, _polled, _nextTag;
    private bool _inFrame, _disposed;

    /// <summary>
    /// Valitsee GPU-ajastimen tämän kontekstin funktioilla.
    /// </summary>
    /// <returns>GPU-ajastin, tai null, jos konteksti ei tarjoa ajastinkyselyjä.</returns>
    public static unsafe GlFrameTimer? TryCreate(IGlContext context)
    {
        // On GLES, timer queries come only from GL_EXT_disjoint_timer_query, so without it there
        // is nothing to time with.
        var gles = context.IsGles;
        if (gles && !context.IsExtensionSupported("GL_EXT_disjoint_timer_query"))
            return null;

        var suffix = gles ? "EXT" : "";

        var gen = context.GetProcAddress("glGenQueries" + suffix);
        var delete = context.GetProcAddress("glDeleteQueries" + suffix);
        var begin = context.GetProcAddress("glBeginQuery" + suffix);
        var end = context.GetProcAddress("glEndQuery" + suffix);
        var getUint = context.GetProcAddress("glGetQueryObjectuiv" + suffix);
        var getUint64 = context.GetProcAddress("glGetQueryObjectui64v" + suffix);

        // A zero address means the function is missing, and all six are needed, so one missing
        // entry yields no timer rather than a partial one.
        if (gen == 0 || delete == 0 || begin == 0 || end == 0 || getUint == 0 || getUint64 == 0)
            return null;

        return new GlFrameTimer(context.GL, gles,
            (delegate* unmanaged[Stdcall]<uint, uint*, void>)gen,
            (delegate* unmanaged[Stdcall]<uint, uint*, void>)delete,
            (delegate* unmanaged[Stdcall]<uint, uint, void>)begin,
            (delegate* unmanaged[Stdcall]<uint, void>)end,
            (delegate* unmanaged[Stdcall]<uint, uint, uint*, void>)getUint,
            (delegate* unmanaged[Stdcall]<uint, uint, ulong*, void>)getUint64);
    }

    private unsafe GlFrameTimer(GL gl, bool disjointAware,
        delegate* unmanaged[Stdcall]<uint, uint*, void> genQueries,
        delegate* unmanaged[Stdcall]<uint, uint*, void> deleteQueries,
        delegate* unmanaged[Stdcall]<uint, uint, void> beginQuery,
        delegate* unmanaged[Stdcall]<uint, void> endQuery,
        delegate* unmanaged[Stdcall]<uint, uint, uint*, void> getQueryObjectuiv,
        delegate* unmanaged[Stdcall]<uint, uint, ulong*, void> getQueryObjectui64v)
    {
        _gl = gl;
        // Only the GLES path goes through the disjoint extension, so only it checks the disjoint
        // flag after each result.
        _disjointAware = disjointAware;
        _genQueries = genQueries;
        _deleteQueries = deleteQueries;
        _beginQuery = beginQuery;
        _endQuery = endQuery;
        _getQueryObjectuiv = getQueryObjectuiv;
        _getQueryObjectui64v = getQueryObjectui64v;

        // Pins _ids so the driver can write the QueryCount new query names straight into the
        // array.
        fixed (uint* ids = _ids)
            _genQueries(QueryCount, ids);
    }

    /// <summary>
    /// Starts timing a frame's GL work and returns its tag, or 0 (untimed) while every query of the
    /// ring is still in flight.
    /// </summary>
    public unsafe long Begin()
    {
        // A Begin after dispose, or while a frame is already open, returns 0 and starts no query.
        if (_disposed || _inFrame)
            return 0;

        // Polling first frees slots whose results have arrived, so finished but unread queries do
        // not make this frame untimed.
        Poll();
        // Example: _issued = 10 and _polled = 2 give 8 outstanding, equal to QueryCount, so this
        // frame is untimed, because slot 2, which it would reuse, still holds an unread query.
        if (Outstanding >= QueryCount)
            return 0;

        // The slot follows _issued, not the tag, so untimed frames leave no gaps in the ring; for
        // example, _issued = 9 uses slot 1.
        var slot = (int)(_issued % QueryCount);
        var tag = ++_nextTag;
        _tags[slot] = tag;
        _beginQuery(TimeElapsed, _ids[slot]);
        _inFrame = true;
        return tag;
    }

    /// <summary>Ends the query Begin started; nothing happens for an untimed frame.</summary>
    public unsafe void End()
    {
        if (!_inFrame)
            return;

        // GL allows one active query per target, and _inFrame keeps Begin from starting a second
        // one before this call.
        _endQuery(TimeElapsed);
        _inFrame = false;
        // _issued advances only here, so Poll sees a query only after it has ended.
        _issued++;
    }

    /// <summary>
    /// Moves every finished query, oldest first, to the resolved queue; stops at the first one
    /// still pending. A result taken while the GPU reports a disjoint event is dropped.
    /// </summary>
    private unsafe void Poll()
    {
        // Reading from _polled upward and stopping at the first pending query keeps results in
        // issue order and never skips a slot.
        while (_polled < _issued)
        {
            var slot = (int)(_polled % QueryCount);
            uint available = 0;
            _getQueryObjectuiv(_ids[slot], QueryResultAvailable, &available);
            if (available == 0)
                return;

            ulong nanoseconds = 0;
            _getQueryObjectui64v(_ids[slot], QueryResult, &nanoseconds);
            // _polled advances before the disjoint check, so a dropped result still frees its
            // slot.
            _polled++;

            // A nonzero disjoint flag means the timing may be invalid, so the result is consumed
            // without being reported.
            if (_disjointAware && _gl.GetInteger((GetPName)GpuDisjoint) != 0)
                continue;

            // _tags[slot] still holds this frame's tag, because Begin cannot reuse the slot until
            // _polled has passed it.
            lock (_resolvedGate)
                _resolved.Enqueue((_tags[slot], (long)nanoseconds));
        }
    }

    /// <summary>Deletes the queries; must run on the context's thread.</summary>
    public unsafe void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Ending an open query before deleting it also counts it in _issued; after dispose Begin
        // never polls again.
        if (_inFrame)
            End();

        fixed (uint* ids = _ids)
            _deleteQueries(QueryCount, ids);
    }

    /// <summary>Kyselyjä, jotka on julkaistu ja joita ei ole vielä luettu.</summary>
    public int Outstanding => (int)(_issued - _polled);

    /// <summary>
    /// Returns false with both outputs 0 when nothing is queued. The lock is the only shared state
    /// this touches, so it can run apart from the thread calling Begin.
    /// </summary>
    public bool TryTakeResolved(out long timedFrame, out long nanoseconds)
    {
        lock (_resolvedGate)
        {
            if (_resolved.TryDequeue(out var entry)) { timedFrame = entry.Tag; nanoseconds = entry.Nanoseconds; return true; }
        }

        timedFrame = 0; nanoseconds = 0;
        return false;
    }
}
