using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// Which page of a document to rasterize (1-based), and at what resolution.
/// </summary>
public sealed record DocumentRasterizerOptions(SizeI Resolution, int PageNumber = 1, bool AntiAliasing = true);
