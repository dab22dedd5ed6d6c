namespace OblaRo.Graphics.Media;

public enum SeekPrecision
{
    /// <summary>Land on the exact position, decoding from the previous keyframe.</summary>
    Exact,
    /// <summary>Land on the nearest keyframe, for fast scrubbing.</summary>
    ClosestKeyframe,
    /// <summary>Show whichever nearby frame is already decoded.</summary>
    ClosestAvailable,
    /// <summary>The player's own choice for interactive seeking.</summary>
    Interactive,
}
