/*
 * Immutable record holding a surface extent, a local extent and a scale.
 */
using System;
using OblaRo.Spatial;

namespace OblaRo.IO.Export;

public sealed record LayoutMeasure(
    Extent SurfaceBounds,
    Extent LocalBounds,
    Single Scale);
