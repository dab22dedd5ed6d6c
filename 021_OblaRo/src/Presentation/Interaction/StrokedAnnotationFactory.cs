using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Fabricates the stroked presentation of the shape and line tools — rectangles, ellipses,
/// polygons, polylines, lines, arrows and freehand strokes — with an optional fill for the filled
/// variants. The stroke thickness is a surface length, scaled into the parent's local space.
/// </summary>
internal sealed class StrokedAnnotationFactory(SemanticKey key, Stroke stroke, Brush fill, BlendMode blend, float opacity,
	LineDecorations decorations) : IPlacementFactory {
	/// <inheritdoc />
	public Visual BuildVisual(Id<Visual> id, Geometry surfaceShape, Matrix surfaceToLocal, float lengthScale) =>
		new() {
			Id = id,
			Key = key,
			Geometry = surfaceShape.Transform(surfaceToLocal),
			Style = new Style {
				Fill = fill,
				Stroke = stroke with { Thickness = stroke.Thickness * lengthScale },
				BlendMode = blend,
				Opacity = opacity,
				LineDecorations = decorations
			},
			Layout = Layout.Inherited.Instance
		};

	/// <inheritdoc />
	public IndicatorAppearance BuildIndicator(Geometry surfaceShape) => PlacementIndicators.Outlined(surfaceShape);
}
