/*
 * Carries magnifier settings through XML. The constructor captures the lens radius, zoom,
 * refraction, flat center, fringing values and the rim-fold flag, and CopyTo applies them back to
 * a live settings object.
 */
#nullable enable

using System.Xml.Serialization;

using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("MagnifierSettings")]
public class MagnifierSettingsDto :
	DataTransferObject<MagnifierSettings> {

	#region *** Construction ***

	public MagnifierSettingsDto() { }

	public MagnifierSettingsDto(MagnifierSettings s) {
		LensRadius = Dto.Create(s.LensRadius);
		Zoom = Dto.Create(s.Zoom);
		Refraction = Dto.Create(s.Refraction);
		FlatCenter = Dto.Create(s.FlatCenter);
		ColorFringing = Dto.Create(s.ColorFringing);
		FoldsAtRim = Dto.Create(s.FoldsAtRim);
		FringeSaturation = Dto.Create(s.FringeSaturation);
		FringeBrightness = Dto.Create(s.FringeBrightness);
	}

	#endregion

	#region *** Implemented abstracts ***

	/// <summary>
	/// Each of the eight fields is copied only when its holder reports a value. Input that lacks
	/// Zoom, for example, keeps the destination's current zoom while the other fields are still
	/// applied. No field depends on another, so the order of these checks has no effect.
	/// </summary>
	public override void CopyTo(MagnifierSettings destination, bool deepCopy = false) {
		if (LensRadius.TryGetValue(out var lensRadius)) {
			destination.LensRadius = lensRadius;
		}
		if (Zoom.TryGetValue(out var zoom)) {
			destination.Zoom = zoom;
		}
		if (Refraction.TryGetValue(out var refraction)) {
			destination.Refraction = refraction;
		}
		if (FlatCenter.TryGetValue(out var flatCenter)) {
			destination.FlatCenter = flatCenter;
		}
		if (ColorFringing.TryGetValue(out var colorFringing)) {
			destination.ColorFringing = colorFringing;
		}
		if (FoldsAtRim.TryGetValue(out var foldsAtRim)) {
			destination.FoldsAtRim = foldsAtRim;
		}
		if (FringeSaturation.TryGetValue(out var fringeSaturation)) {
			destination.FringeSaturation = fringeSaturation;
		}
		if (FringeBrightness.TryGetValue(out var fringeBrightness)) {
			destination.FringeBrightness = fringeBrightness;
		}
	}

	#endregion

	#region *** Public properties ***

	public ValueDto<float> LensRadius { get; set; }

	public ValueDto<float> Zoom { get; set; }

	public ValueDto<float> Refraction { get; set; }

	public ValueDto<float> FlatCenter { get; set; }

	public ValueDto<float> ColorFringing { get; set; }

	public ValueDto<bool> FoldsAtRim { get; set; }

	public ValueDto<float> FringeSaturation { get; set; }

	public ValueDto<float> FringeBrightness { get; set; }

	#endregion

}
