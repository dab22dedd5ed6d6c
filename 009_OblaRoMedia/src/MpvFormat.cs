namespace OblaRo.Media;

/// <summary>
/// How a property value is passed to or from libmpv (mpv_format; the values are client.h's).
/// </summary>
public enum MpvFormat
{
    Flag = 3,
    Int64 = 4,
    Double = 5,
}
