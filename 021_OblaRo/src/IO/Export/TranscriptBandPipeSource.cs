using Transcript = OblaRo.Graphics.Brush.Transcript;
using OblaRo.Spatial;
using SizeI = OblaRo.Spatial.SizeI;

namespace OblaRo.IO.Export;

/// <summary>
/// An <see cref="ExportPipeSource"/> for a band of a transcript.
/// </summary>
public sealed record TranscriptBandPipeSource(Transcript View, Extent ModelBounds, float CanvasAspect, SizeI FrameSize, TimeRange ClockRange) : ExportPipeSource;
