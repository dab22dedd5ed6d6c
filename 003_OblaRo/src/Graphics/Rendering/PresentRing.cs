namespace OblaRo.Graphics.Rendering;

/// <summary>
/// The states of a ring of render buffers between the GL thread, which renders into one buffer at a
/// time, and the UI thread, which publishes the newest finished buffer and keeps the one on screen.
/// A buffer goes Free, Rendering, Ready, Publishing, Displayed and back to Free once a newer one is
/// displayed. A Ready buffer that a newer finished one overtakes before it is taken is coalesced
/// (dropped unshown). Callers serialize access (the render target's present lock).
/// </summary>
internal sealed class PresentRing
{
    public enum Phase
    {
        Free,
        Rendering,
        Ready,
        Publishing,
        Displayed,
    }

    /// <summary>
    /// One buffer's state at the time it was read: its index in the ring, its phase, and the
    /// sequence number of the frame it holds (0 for none).
    /// </summary>
    public readonly record struct BufferState(int Index, Phase Phase, long Frame);

    private readonly Phase[] _phases;
    private readonly long[] _frames;
    private long _nextFrame;

    public PresentRing(int count)
    {
        if (count < 2)
            throw new ArgumentOutOfRangeException(nameof(count), count, "A present ring needs at least two buffers.");

        _phases = new Phase[count];
        _frames = new long[count];
    }

    /// <summary>The state of every buffer, in ring order.</summary>
    public IReadOnlyList<BufferState> States =>
        Enumerable.Range(0, _phases.Length).Select(i => new BufferState(i, _phases[i], _frames[i])).ToArray();

    /// <summary>
    /// The index of <paramref name="state"/>'s buffer while it still holds the same frame in the
    /// same phase; otherwise -1.
    /// </summary>
    public int IndexOf(BufferState state) =>
        state.Index >= 0 && state.Index < _phases.Length
        && _phases[state.Index] == state.Phase && _frames[state.Index] == state.Frame
            ? state.Index
            : -1;

    /// <summary>
    /// Picks the buffer to render into: a free one, else the Ready one that has not been taken
    /// (its frame is then replaced).
    /// </summary>
    public int AcquireForRender()
    {
        int index = Array.IndexOf(_phases, Phase.Free);
        if (index < 0)
            index = Array.IndexOf(_phases, Phase.Ready);
        if (index < 0)
            throw new InvalidOperationException("No buffer of the present ring is free to render into.");

        _phases[index] = Phase.Rendering;
        _frames[index] = 0;
        return index;
    }

    /// <summary>
    /// Ends the pass on buffer <paramref name="index"/>. A presentable frame becomes Ready and
    /// true is returned; an earlier Ready buffer not yet taken is dropped
    /// (<paramref name="coalesced"/>). A pass that is not presentable frees the buffer and returns
    /// false.
    /// </summary>
    public bool EndRender(int index, bool presentable, out bool coalesced)
    {
        coalesced = false;
        if (_phases[index] != Phase.Rendering)
            return false;

        if (!presentable)
        {
            _phases[index] = Phase.Free;
            return false;
        }

        for (int i = 0; i < _phases.Length; i++)
        {
            if (_phases[i] == Phase.Ready)
            {
                _phases[i] = Phase.Free;
                _frames[i] = 0;
                coalesced = true;
            }
        }

        _phases[index] = Phase.Ready;
        _frames[index] = ++_nextFrame;
        return true;
    }

    /// <summary>Takes the Ready buffer for publishing; -1 when none is ready.</summary>
    public int TakeFront()
    {
        int index = Array.IndexOf(_phases, Phase.Ready);
        if (index >= 0)
            _phases[index] = Phase.Publishing;
        return index;
    }

    /// <summary>
    /// Ends the publish of buffer <paramref name="index"/>. A published buffer becomes the one
    /// Displayed and frees the one shown before it; one no presenter took is freed.
    /// </summary>
    public void PublishCompleted(int index, bool published)
    {
        if (_phases[index] != Phase.Publishing)
            return;

        if (!published)
        {
            _phases[index] = Phase.Free;
            _frames[index] = 0;
            return;
        }

        for (int i = 0; i < _phases.Length; i++)
        {
            if (_phases[i] == Phase.Displayed)
            {
                _phases[i] = Phase.Free;
                _frames[i] = 0;
            }
        }

        _phases[index] = Phase.Displayed;
    }

    /// <summary>
    /// Makes the Displayed buffer Ready again, so it is published once more (to a presenter that
    /// joined since). False when nothing is displayed or a newer frame is already on its way.
    /// </summary>
    public bool TryRepublishDisplayed()
    {
        if (Array.IndexOf(_phases, Phase.Ready) >= 0 || Array.IndexOf(_phases, Phase.Publishing) >= 0)
            return false;

        int index = Array.IndexOf(_phases, Phase.Displayed);
        if (index < 0)
            return false;

        _phases[index] = Phase.Ready;
        return true;
    }
}
