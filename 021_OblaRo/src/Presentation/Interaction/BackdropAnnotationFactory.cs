using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Settings;
using static OblaRo.Graphics.Brush;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Fabricates the concrete <see cref="Backdrop"/> fill — a <see cref="OblaRo.Graphics.Brush.Blur"/>
/// or <see cref="Pixelate"/> — from a reveal area recipe's effect header. Both read one normalized
/// <see cref="Recipes.ObscureRecipe.Strength"/>, scaled per-effect so the authored range stays
/// comparable across the two; <paramref name="invert"/> marks the focus region.
/// </summary>
/// <remarks>The one factory whose layer draws beneath the image — the blur reads what is behind it.</remarks>
internal sealed class BackdropAnnotationFactory(SemanticKey key, ObscureEffect effect, float strength, Color tint, BlendMode blend, bool invert) : IPlacementFactory {
	/// <summary>
	/// Passed only to inverted fills, where it marks the focus region.
	/// </summary>
	private const string FocusKey = "focus";

	// Per-effect scale of the one normalized strength. A Gaussian sigma in pixels; pixelate reads it
	// as coarser cells at a stronger value.
	private const float BlurPerStrength = 4f;
	/// <summary>
	/// For example, strength 0.5 gives a blur sigma of 2 pixels or a pixelate value of 2.5.
	/// </summary>
	private const float CellsPerStrength = 5f;

	/// <summary>
	/// Built once per factory, so Fill returns the same instance for every visual. Every effect
	/// other than Pixelate becomes a Blur.
	/// </summary>
	private readonly Backdrop _fill = effect == ObscureEffect.Pixelate
		? new Pixelate(CellsPerStrength * strength, tint, invert: invert, invert ? FocusKey : null)
		: new Blur(BlurPerStrength * strength, tint, invert: invert, invert ? FocusKey : null);

	/// <inheritdoc />
	public Backdrop Fill => _fill;

	/// <inheritdoc />
	public Visual BuildVisual(Id<Visual> id, Geometry surfaceShape, Matrix surfaceToLocal, float lengthScale) =>
		new() {
			Id = id,
			Key = key,
			Geometry = surfaceShape.Transform(surfaceToLocal),
			Style = new Style { Fill = Fill, BlendMode = blend },
			Layout = Layout.Inherited.Instance
		};

	/// <inheritdoc />
	public IndicatorAppearance BuildIndicator(Geometry surfaceShape) => PlacementIndicators.Outlined(surfaceShape);

	/// <inheritdoc />
	public bool IndicateWhileMaterialized => true;
}
