/*
 * Maps laser pointer settings to and from an XML-serializable form. The constructor wraps the
 * color and the held-trail persistence in value holders. CopyTo writes back only the holders that
 * report a value and leaves every other field of the destination as it was.
 */
#nullable enable

using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("LaserPointerSettings")]
public class LaserPointerSettingsDto :
	DataTransferObject<LaserPointerSettings> {

	#region *** Construction ***

	public LaserPointerSettingsDto() { }

	public LaserPointerSettingsDto(LaserPointerSettings s) {
		Color = Dto.Create(s.Color);
		HeldTrailPersistence = Dto.Create(s.HeldTrailPersistence);
	}

	#endregion

	#region *** Implemented abstracts ***

	/// <summary>
	/// Color and persistence are independent of each other, so a holder without a value skips just
	/// that one field.
	/// </summary>
	public override void CopyTo(LaserPointerSettings destination, bool deepCopy = false) {
		if (Color.TryGetValue(out var color)) {
			destination.Color = color;
		}
		if (HeldTrailPersistence.TryGetValue(out var heldTrailPersistence)) {
			destination.HeldTrailPersistence = heldTrailPersistence;
		}
	}

	#endregion

	#region *** Public properties ***

	public ValueDto<Color> Color { get; set; }

	public ValueDto<float> HeldTrailPersistence { get; set; }

	#endregion

}
