namespace OblaRo.Media;

/// <summary>
/// A file holding a single TIFF image or one page of a multi-page TIFF file.
/// </summary>
public interface ITiffPage : IImageableFile, IStampableFile
{
}
