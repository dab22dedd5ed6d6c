namespace OblaRo.Graphics.Media.Prefetch;

/// <summary>
/// A single thing to consider preloading: a media source, how urgently, and
/// how far ahead it sits (a distance of 0 is the current cue; 1 the next cue;
/// 2 the one after that...). Immutable.
/// </summary>
/// <param name="Descriptor">The source to preload (a file, or a dynamic source such as a timer).</param>
/// <param name="Priority">How urgently; the farther away, the less urgent.</param>
/// <param name="Distance">How many hops away, from 0 (current) up.</param>
/// <param name="Instance">Optional label to separate two otherwise-identical entries.</param>
public sealed record PrefetchHint(
    MediaDescriptor Descriptor,
    PrefetchPriority Priority,
    int Distance = 0,
    string? Instance = null) : IComparable<PrefetchHint>
{
    /// <inheritdoc />
    public int CompareTo(PrefetchHint? other)
    {
        // Instance is not compared, so hints differing only in Instance compare as 0 although the
        // records are unequal.
        var cmp = Descriptor.CompareTo(other?.Descriptor);
        if (cmp != 0)
            return cmp;
        cmp = Priority.CompareTo(other?.Priority);
        return cmp != 0 ? cmp : Distance.CompareTo(other?.Distance);
    }
}
