/*
 * Wraps one TIFF file path and serves it as image media. GetDimensions opens the file with LibTiff
 * and reads the width and length tags. GetImage checks the file through VerifyFile, then asks the
 * media context for a raster at the supported resolution nearest a square request. The stamp
 * queries report no stamps and no settings.
 */
using BitMiracle.LibTiff.Classic;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Represents a file containing a single TIFF image or page of a multi-page TIFF file.
/// </summary>
[ServiceRegistration(CreationPolicy.NonSingleton, typeof(ITiffPage))]
public class TiffPage: MediaFile<IImageMedia>, ITiffPage, IStampableFile
{
  public TiffPage(string? path, IMediaContext mediaContext)
  : base(path, mediaContext)
  {
  }

  #region ITiffPage Members

  public Size GetDimensions()
  {
    using Tiff tif = Tiff.Open(Path, "r") ?? throw new FileFormatException("Failed to decode image stream.");
    // GetField returns an array of values; index 0 holds the tag's value, read from the directory
    // Tiff.Open starts at.
    int width = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
    int height = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

    return new Size(width, height);
  }

  #endregion

  #region IStampableFile Members

  public Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false, ExhibitStickerSettings? settings = null)
  {
    throw new NotImplementedException();
  }

  public bool HasStamp(string name)
  {
    return false;
  }

  public Task RemoveStamps(string name, bool removePdfAnnotations = false)
  {
    return Task.CompletedTask;
  }

  public ExhibitStickerSettings? GetStampSettings(string s)
  {
    return null;
  }

  #endregion

  /// <summary>
  /// Gets an Image.
  /// </summary>
  public Raster GetImage(IImageParameters parameters, int maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault, CancellationToken token = default)
  {
    Raster? raster = null;

    try
    {
      // Ensure the file is valid.
      VerifyFile(token);

      string file = Path ?? throw new FileNotFoundException();
      // Both sides use the vertical limit, so 2048 requests 2048x2048 and the context chooses the
      // nearest resolution it supports.
      SizeI requested = new(maxVerticalResolution, maxVerticalResolution);
      SizeI rasterResolution = MediaContext.GetNearestMediaResolution(requested);
      raster = MediaContext.ImageToolkit.Rasterizer.Rasterize(file, rasterResolution);

      return raster;
    }
    catch (Exception)
    {
      // The raster stays null unless Rasterize returned; throw keeps the original stack trace.
      raster?.Dispose();

      throw;
    }
  }

  protected override void VerifyFile(CancellationToken token)
  {
    base.VerifyFile(token);

    // The base check runs first, so this path test only sees files the base accepted.
    if (!FileManager.IsTiffPath(Path))
      throw new FileFormatException("Invalid image format.");
  }
}
