/*
 * Serializes spotlight settings and flattens the per-shape sizes into separate width and height
 * fields for Round, Square and CrossBeam, which CopyTo rebuilds. Shape and shadow opacity are
 * applied only when present. Each shape's size goes through CopySize, which fills any missing
 * dimension from the destination so that SetSize always receives a complete pair.
 */
#nullable enable

using System.Xml.Serialization;

using OblaRo.Graphics.Interaction;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("SpotlightSettings")]
public class SpotlightSettingsDto :
	DataTransferObject<SpotlightSettings> {

	#region *** Construction ***

	public SpotlightSettingsDto() { }

	public SpotlightSettingsDto(SpotlightSettings s) {
		Shape = Dto.Create(s.Shape);
		RoundWidth = Dto.Create(s.GetWidth(SpotlightShape.Round));
		RoundHeight = Dto.Create(s.GetHeight(SpotlightShape.Round));
		SquareWidth = Dto.Create(s.GetWidth(SpotlightShape.Square));
		SquareHeight = Dto.Create(s.GetHeight(SpotlightShape.Square));
		CrossBeamWidth = Dto.Create(s.GetWidth(SpotlightShape.CrossBeam));
		CrossBeamHeight = Dto.Create(s.GetHeight(SpotlightShape.CrossBeam));
		ShadowOpacity = Dto.Create(s.ShadowOpacity);
	}

	#endregion

	#region *** Implemented abstracts ***

	public override void CopyTo(SpotlightSettings destination, bool deepCopy = false) {
		if (Shape.TryGetValue(out var shape)) {
			destination.Shape = shape;
		}

		CopySize(destination, SpotlightShape.Round, RoundWidth, RoundHeight);
		CopySize(destination, SpotlightShape.Square, SquareWidth, SquareHeight);
		CopySize(destination, SpotlightShape.CrossBeam, CrossBeamWidth, CrossBeamHeight);

		if (ShadowOpacity.TryGetValue(out var shadowOpacity)) {
			destination.ShadowOpacity = shadowOpacity;
		}
	}

	/// <summary>
	/// Suppose RoundWidth holds 120, RoundHeight has no value and the destination's round height is
	/// 80. Then w becomes 120, h becomes 80, and SetSize(Round, 120, 80) keeps the old height. When
	/// neither value is present, SetSize still runs with the destination's own width and height.
	/// </summary>
	private static void CopySize(SpotlightSettings destination, SpotlightShape shape,
		ValueDto<float> width, ValueDto<float> height) {

		var w = width.TryGetValue(out var parsedWidth) ? parsedWidth : destination.GetWidth(shape);
		var h = height.TryGetValue(out var parsedHeight) ? parsedHeight : destination.GetHeight(shape);
		destination.SetSize(shape, w, h);
	}

	#endregion

	#region *** Public properties ***

	public ValueDto<SpotlightShape> Shape { get; set; }

	public ValueDto<float> RoundWidth { get; set; }

	public ValueDto<float> RoundHeight { get; set; }

	public ValueDto<float> SquareWidth { get; set; }

	public ValueDto<float> SquareHeight { get; set; }

	public ValueDto<float> CrossBeamWidth { get; set; }

	public ValueDto<float> CrossBeamHeight { get; set; }

	public ValueDto<float> ShadowOpacity { get; set; }

	#endregion

}
