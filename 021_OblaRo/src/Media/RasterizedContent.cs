using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// Represents a rasterized content payload that captures the rendered image
/// together with its measured extents.
/// </summary>
/// <param name="Raster">Rendered image containing the content pixels.</param>
/// <param name="CanvasSize">Overall size of the produced bitmap.</param>
/// <param name="ContentBounds">Axis-aligned bounds of the inked content within the bitmap.</param>
public sealed record RasterizedContent(Raster Raster, SizeI CanvasSize, ExtentI ContentBounds);
