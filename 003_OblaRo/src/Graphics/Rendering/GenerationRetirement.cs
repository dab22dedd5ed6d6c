namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Keeps replaced generations of render buffers alive for a while before disposing them, since a
/// presenter may still be reading from one. The two most recently retired stay; an older one is
/// disposed when a newer one is retired, and all of them when the retirement is disposed. Used from
/// one thread (the GL dispatcher).
/// </summary>
internal sealed class GenerationRetirement<T> : IDisposable
    where T : class, IDisposable
{
    private const int Kept = 2;

    private readonly Queue<T> _retired = new();

    /// <summary>The generations retired and not yet disposed.</summary>
    public int Count => _retired.Count;

    /// <summary>Retires <paramref name="generation"/> (null is ignored), disposing the oldest beyond those kept.</summary>
    public void Retire(T? generation)
    {
        if (generation == null)
            return;

        _retired.Enqueue(generation);
        while (_retired.Count > Kept)
            _retired.Dequeue().Dispose();
    }

    public void Dispose()
    {
        while (_retired.Count > 0)
            _retired.Dequeue().Dispose();
    }
}
