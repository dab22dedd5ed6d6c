/*
 * Immutable value pairing a measured text Size with its Baseline.
 */
using OblaRo.Spatial;

namespace OblaRo.Graphics.Text;

public readonly record struct TextMeasure(Size Size, float Baseline);
