/*
 * Carries canvas size, stage extent, band heights, optional background and measured labels into
 * Apply.
 */
using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

public sealed record ImageExportLayout(SizeI Canvas, Extent Stage, int BandTop, int BandBottom, Color? Background, ImmutableArray<ImageExportLabel> Labels);
