namespace OblaRo.Media;

/// <summary>
/// Specifies the supported image file formats that can be produced or consumed by a transcoding operation.
/// </summary>
/// <remarks>The ImageFileFormat enumeration lists common image formats used for encoding and decoding
/// operations. When specifying a format for image processing, select a value that aligns with the intended output or
/// input type. If an unsupported format is encountered, operations may fail or produce unexpected results.</remarks>
public enum ImageFileFormat
{
    /// <summary>
    /// Zero is the default, so an uninitialized value reads as Unknown.
    /// </summary>
    Unknown = 0,
    Bitmap,
    Jpeg,
    Png,
    Tiff,
    /// <summary>
    /// Explicit high value keeps Other apart from formats added later between Tiff and it.
    /// </summary>
    Other = 268435455,
}
