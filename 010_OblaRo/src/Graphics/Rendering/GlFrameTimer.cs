using Silk.NET.OpenGL;

namespace OblaRo.Graphics.Rendering;

public sealed partial class GlFrameTimer : IDisposable
{
    /// <summary>
    /// Eight query objects form a ring, so up to eight frames can be timed before the oldest result
    /// must be read.
    /// </summary>
    private const int QueryCount = 8;
    /// <summary>
    /// GL_TIME_ELAPSED query target, the same value in desktop GL and the EXT extension.
    /// </summary>
    private const uint TimeElapsed = 0x88BF;
    private const uint QueryResult = 0x8866;             // GL_QUERY_RESULT
    private const uint QueryResultAvailable = 0x8867;    // GL_QUERY_RESULT_AVAILABLE
    /// <summary>
    /// GL_GPU_DISJOINT_EXT; only meaningful on GLES, where a disjoint event makes the elapsed times
    /// unreliable.
    /// </summary>
    private const uint GpuDisjoint = 0x8FBB;

    private readonly GL _gl;
    private readonly bool _disjointAware;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint*, void> _genQueries;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint*, void> _deleteQueries;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint, void> _beginQuery;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, void> _endQuery;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint, uint*, void> _getQueryObjectuiv;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint, uint, ulong*, void> _getQueryObjectui64v;

    private readonly uint[] _ids = new uint[QueryCount];
    /// <summary>
    /// Each slot holds the frame tag issued with the matching query id, so a result can be paired
    /// with its frame.
    /// </summary>
    private readonly long[] _tags = new long[QueryCount];
    private readonly Queue<(long Tag, long Nanoseconds)> _resolved = new();
    private readonly object _resolvedGate = new();

    /// <summary>
    /// Monotonic counters; issued minus polled is the number of queries in flight, for example 11
    /// issued and 5 polled gives 6.
    /// </summary>
    private long _issued, _polled, _nextTag;
    private bool _inFrame, _disposed;

    /// <summary>
    /// Valitsee GPU-ajastimen tämän kontekstin funktioilla.
    /// </summary>
    /// <returns>GPU-ajastin, tai null, jos konteksti ei tarjoa ajastinkyselyjä.</returns>
    public static unsafe GlFrameTimer? TryCreate(IGlContext context)
    {
        // On GLES, timer queries exist only through the disjoint timer extension, so it must be
        // checked before any address lookup.
        var gles = context.IsGles;
        if (gles && !context.IsExtensionSupported("GL_EXT_disjoint_timer_query"))
            return null;

        // GLES exposes the extension entry points with an EXT suffix, while desktop GL uses the
        // core names.
        var suffix = gles ? "EXT" : "";

        var gen = context.GetProcAddress("glGenQueries" + suffix);
        var delete = context.GetProcAddress("glDeleteQueries" + suffix);
        var begin = context.GetProcAddress("glBeginQuery" + suffix);
        var end = context.GetProcAddress("glEndQuery" + suffix);
        var getUint = context.GetProcAddress("glGetQueryObjectuiv" + suffix);
        var getUint64 = context.GetProcAddress("glGetQueryObjectui64v" + suffix);

        // All six entry points are required; a zero address from any of them means no timer is
        // built, not a partial one.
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

    /// <summary>Kyselyjä, jotka on julkaistu ja joita ei ole vielä luettu.</summary>
    public int Outstanding => (int)(_issued - _polled);

    public bool TryTakeResolved(out long timedFrame, out long nanoseconds)
    {
        // Only the resolved queue is locked, because it can be read from another thread while the
        // context thread fills it.
        lock (_resolvedGate)
        {
            if (_resolved.TryDequeue(out var entry)) { timedFrame = entry.Tag; nanoseconds = entry.Nanoseconds; return true; }
        }

        timedFrame = 0; nanoseconds = 0;
        return false;
    }
}
