using OblaRo.Spatial;

namespace OblaRo.Media.Timelines;

/// <summary>
/// The picture a timeline is drawn on: its size in pixels and its frame rate.
/// </summary>
public sealed record RenderCanvas(SizeI Resolution, FractionI FrameRate);
