using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// The kinds of source a live scene item (MediaType B1 to B3) plays, as kept in its SourceType
/// column, which holds the media type of the source.
/// </summary>
public enum AVSource
{
    /// <summary>A segment of an audiovisual file; SourceId names the segment (L2).</summary>
    AVFile = (int)MediaType.AudiovisualSegment,

    /// <summary>A segment of a deposition video; SourceId names the segment (L2).</summary>
    Stream = (int)MediaType.DepositionSegment,

    /// <summary>A clip of a segment; SourceId names the clip (L3).</summary>
    ScoreboardFile = (int)MediaType.Clip,

    /// <summary>A designation of a deposition; SourceId names it (L3).</summary>
    ScoreboardStream = (int)MediaType.Designation,

    /// <summary>A page shown for WaitSeconds.</summary>
    AnyPresent = (int)MediaType.Page,

    /// <summary>An image shown for WaitSeconds.</summary>
    ImageFile = (int)MediaType.Image,
}
