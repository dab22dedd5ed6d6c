/*
 * Settings for rasterizing media, defaulting to 1080 pixels high, 16:9, cropped to content.
 */
using OblaRo.Spatial;
namespace OblaRo.Media;
public record MediaRasterizeOptions
{
    public int PixelHeight{get;init;}=1080;
    public Aspect Aspect{get;init;}=Aspect.Ratio16x9;
    public bool CropToContent{get;init;}=true;
    public bool ShowPresentationBackground{get;init;}
}
