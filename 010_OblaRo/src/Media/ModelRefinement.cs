using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// Tracks where the sequence of jittered refinement frames stands.
/// </summary>
/// <remarks>
/// Pure, so it is testable without a GL context.
/// </remarks>
internal sealed class ModelRefinement
{
    /// <summary>
    /// This counts completed frames. It is also the index of the next jitter offset.
    /// </summary>
    private int _frames;

    public int Frames => _frames;

    /// <summary>Whether a sequence is under way and not yet complete.</summary>
    public bool Pending => _frames > 0 && _frames < ModelJitter.FrameCount;

    /// <summary>Starts a new sequence on any change of view or once the current one has completed, and continues it otherwise.</summary>
    public int NextFrame(bool sameView)
    {
        // A changed view starts over; so does a completed sequence.
        if (!sameView || _frames >= ModelJitter.FrameCount) { _frames = 0; }
        // The result indexes ModelJitter.Offset and always lies between 0 and FrameCount - 1.
        return _frames;
    }

    /// <summary>
    /// Call this once per finished frame. Reaching FrameCount ends Pending.
    /// </summary>
    public void Completed() => _frames++;

    /// <summary>An interactive move forces a fresh sequence so no stale estimate is shown mid-rotation.</summary>
    public void Reset() => _frames = 0;
}

/// <summary>
/// Accumulates the jittered frames into the mean. 8 bits per channel would quantise the residue away long before the sequence
/// completed, so each channel's sum is split into a high byte and a low byte under base 256.
/// </summary>
internal static class ModelAccumulation
{
    /// <summary>Encodes one channel's sum of <see cref="ModelJitter.FrameCount"/> bytes as a high byte and a low byte under base 256.</summary>
    public static (int High, int Low) Encode(int sum)
    {
        // Sixteen frames of 255 sum to 4080, well within the two-byte limit of 65535.
        if (sum is < 0 or > 0xFFFF) { throw new ArgumentOutOfRangeException(nameof(sum)); }
        // Example: a sum of 4080 encodes as high byte 15 and low byte 240.
        return (sum / 256, sum % 256);
    }

    /// <summary>Recombines the two bytes exactly: Encode then Decode is the identity for every representable sum.</summary>
    public static int Decode(int hi, int lo) => hi * 256 + lo;

    /// <summary>Rounded mean of a channel's sum over the frames that produced it.</summary>
    public static int Mean(int sum, int count) => count > 0 ? (sum + count / 2) / count : 0;

    /// <summary>Parses the override: anything that is not "0"/off/false enables it.</summary>
    public static bool ParseEnabled(string? value) =>
        value?.Trim().ToLowerInvariant() switch { "0" or "off" or "false" => false, _ => true };
}
