namespace OblaRo.Media;

/// <summary>
/// A video coding format. Several names stand for one format (for example <see cref="MP1"/> and
/// <see cref="Mpeg1"/>); they share its value.
/// </summary>
public enum VideoCodec
{
    Unknown,
    Auto,
    H264,
    H265,
    /// <summary>MPEG-1 video.</summary>
    Mpeg1,
    MsMpeg4V3,
    Vc1,
    Gif,
    Wmv1,
    /// <summary>Windows Media Video 8.</summary>
    Wmv2,
    Wmv3,
    ProRes,
    ProResStandard,
    ProResHq,
    ProRes4444,
    ProResXq,

    MP1 = Mpeg1,
    MpegVideo2 = Mpeg1,
    WMV = Wmv2,
    Wmv = Wmv2,
    WindowsMedia2 = Wmv2,
    WindowsMediaVideo = Wmv2,
}
