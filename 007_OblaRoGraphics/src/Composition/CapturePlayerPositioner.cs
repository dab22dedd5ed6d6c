using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Puts the players a capture shows at one media time, clips at that time within their range.
/// </summary>
public sealed class CapturePlayerPositioner
{
    /// <summary>
    /// Seeks each distinct time-based player to <paramref name="position"/> and renders its frame;
    /// returns how many players were positioned. Without a position nothing moves.
    /// </summary>
    public int Position(IReadOnlyList<ActivePlayerInfo> bindings, TimeSpan? position)
    {
        if (position is not { } at)
            return 0;

        var positioned = new HashSet<IAudiovisualSessionPlayer>();
        foreach (var binding in bindings)
        {
            if (!binding.Descriptor.IsTimeBased() || !positioned.Add(binding.Player))
                continue;

            var target = binding.Descriptor is MediaDescriptor.Clip clip ? clip.TimeRange.Begin + at : at;
            if (binding.Player.Position != target)
                binding.Player.Seek(target, SeekPrecision.Exact);
            binding.Player.EnsureRendered();
        }
        return positioned.Count;
    }
}
