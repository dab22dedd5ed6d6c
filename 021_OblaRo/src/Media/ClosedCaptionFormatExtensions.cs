namespace OblaRo.Media;

public static class ClosedCaptionFormatExtensions
{
    /// <summary>
    /// The file extension of the format, with its dot (".vtt").
    /// </summary>
    public static string GetExtension(this ClosedCaptionFormat format) => format switch
    {
        ClosedCaptionFormat.SAMI => ".smi",
        ClosedCaptionFormat.SRT => ".srt",
        _ => ".vtt",
    };
}
