namespace OblaRo.Models;

/// <summary>
/// Indicates the type of data stored in a record.
/// </summary>
public enum CmsDataType
{
    /// <summary>
    /// No data is stored in the record.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// The record is a project.
    /// </summary>
    Root = 10,

    /// <summary>
    /// The record is a deposition.
    /// </summary>
    Deposition = 20,

    /// <summary>
    /// The record is a transcript.
    /// </summary>
    Transcript = 70,

    /// <summary>
    /// The record is a segment of annotated media.
    /// </summary>
    Segment = 80,

    /// <summary>
    /// Values are spaced out and persisted by number, so existing ones must not be renumbered.
    /// </summary>
    SegmentOffsets = 110,
}
