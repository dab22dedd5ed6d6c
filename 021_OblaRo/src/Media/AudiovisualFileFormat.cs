namespace OblaRo.Media;

/// <summary>
///     Enumerates audiovisual format types.
/// </summary>
public enum AudiovisualFileFormat
{
    /// <summary>
    ///     Unknown format.
    /// </summary>
    Unknown,

    /// <summary>
    ///     Advanced Systems Format.
    /// </summary>
    Asf,

    /// <summary>
    ///     CompuServe Graphics Interchange Format
    /// </summary>
    Gif,

    /// <summary>
    ///     ISO/IEC 11172-2: audio: Layer I, II, III, video
    /// </summary>
    Mpeg1Video,

    /// <summary>
    ///     ISO/IEC 14496: video + audio
    /// </summary>
    Mpeg4Video,

    /// <summary>
    ///     ISO/IEC 14496: audio only
    /// </summary>
    Mpeg4Audio,

    /// <summary>
    ///     ISO/IEC 11172-2: audio: Layer III, no video
    /// </summary>
    Mp3,

    /// <summary>
    ///     Waveform Audio File Format
    /// </summary>
    Wav,

    /// <summary>
    ///     Windows Media Audio
    /// </summary>
    Wma,

    /// <summary>
    ///     Windows Media Video
    /// </summary>
    Wmv,

    /// <summary>
    ///     No format was reported.
    /// </summary>
    None,

    /// <summary>
    ///     Other format (custom interface).
    /// </summary>
    Other = int.MaxValue
}
