namespace OblaRo.IO.Export;

using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Spatial;

/// <summary>
/// What can feed a bound timeline pipe during export — an abstract pipe source. A caption-band
/// pipe is fed by a transcript over a bound model (<see cref="TranscriptBandPipeSource"/>); a
/// scene-frame pipe by rasterizing a composition (<see cref="SceneFramePipeSource"/>).
/// </summary>
public abstract record ExportPipeSource;

/// <summary>A scene-frame pipe source: rasterize <paramref name="Composition"/>
/// frame-by-frame at <paramref name="FrameSize"/> over <paramref name="ClockRange"/>.</summary>
public sealed record SceneFramePipeSource(
    Composition Composition,
    SizeI FrameSize,
    TimeRange ClockRange) : ExportPipeSource;
