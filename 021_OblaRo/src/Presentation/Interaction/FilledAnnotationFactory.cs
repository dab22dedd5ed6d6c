using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;
using static OblaRo.Graphics.Brush;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Fabricates the color-fill (full-surface) presentation for the redaction and flag modes —
/// one instance per mode, built from its recipe's straight header values. A redaction pins a
/// corner radius in absolute surface fractions; a flag rounds its rectangle at a look-derived
/// fraction of the smaller side, resolved here against the local bounds.
/// </summary>
internal sealed class FilledAnnotationFactory(SemanticKey key, Color fill, BlendMode blend, float opacity = 1f, Size? cornerRadius = null) : IPlacementFactory {
	/// <inheritdoc />
	public Visual BuildVisual(Id<Visual> id, Geometry surfaceShape, Matrix surfaceToLocal, float lengthScale) =>
		new() {
			Id = id,
			Key = key,
			Geometry = ApplyCornerRadius(surfaceShape.Transform(surfaceToLocal), lengthScale),
			Style = FillGroupKeys.WithComposite(new Style { Fill = new SolidColor(fill), BlendMode = blend, Opacity = opacity }),
			Layout = Layout.Inherited.Instance
		};

	/// <summary>
	/// Applies the recipe's corner radius to the projected surface geometry: a rectangle replaces its
	/// bounds's radius, a rectangle union redistributes the radius by its corner codes, and any other
	/// geometry (a circle, a polygon) carries no radius and is kept as is. The radius is scaled by the
	/// given length scale.
	/// </summary>
	private Geometry ApplyCornerRadius(Geometry local, float lengthScale) => cornerRadius switch {
		{ } value when local is Geometry.Rectangle rectangle => new Geometry.Rectangle(rectangle.Bounds, new Size(value.Width * lengthScale, value.Height * lengthScale)),
		{ } value when local is Geometry.RectangleUnion union => union.WithCornerRadius(new Size(value.Width * lengthScale, value.Height * lengthScale)),
		_ => local
	};

	/// <inheritdoc />
	public IndicatorAppearance BuildIndicator(Geometry surfaceShape) => PlacementIndicators.Outlined(surfaceShape);
}
