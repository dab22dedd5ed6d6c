/*
 * Contract that turns a Raster into a TrimmedRaster through one Trim call.
 */
namespace OblaRo.Media;

public interface IRasterTrimmer
{
    TrimmedRaster Trim(Raster raster);
}
