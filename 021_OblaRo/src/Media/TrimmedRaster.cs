namespace OblaRo.Media;

using OblaRo.Spatial;

/// <summary>A raster file trimmed to its bounding box.</summary>
/// <param name="Png">The trimmed raster, re-encoded as PNG.</param>
/// <param name="Bounds">
/// The source pixels that survived, i.e. the bounding box of every pixel with
/// nonzero alpha, in source pixel coordinates.
/// </param>
public sealed record TrimmedRaster(byte[] Png, ExtentI Bounds);
