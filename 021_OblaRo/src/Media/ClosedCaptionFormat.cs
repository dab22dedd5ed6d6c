namespace OblaRo.Media;

/// <summary>
///     Specifies the caption file format.
/// </summary>
public enum ClosedCaptionFormat
{
    /// <summary>
    ///     The file uses SAMI format.
    /// </summary>
    SAMI,

    /// <summary>
    ///     The file uses SRT (SubRip) format.
    /// </summary>
    SRT,

    /// <summary>
    ///     The file uses WebVTT format.
    /// </summary>
    WebVTT
}
