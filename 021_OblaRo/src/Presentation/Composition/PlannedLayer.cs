/*
 * Names a layer with its role, paint index and composition builder.
 */
using System;

namespace OblaRo.Presentation.Composition;

public sealed record PlannedLayer(string Name, ImageLayerRole Role, int PaintIndex, Func<OblaRo.Graphics.Composition.Composition> Build);
