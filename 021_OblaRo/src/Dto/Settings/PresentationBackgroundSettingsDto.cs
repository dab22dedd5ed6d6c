/*
 * Moves presentation background settings between live objects and XML. When applying them, CopyTo
 * folds two extra fields, Kind and IsShownInViewer, into ImageFileName and ViewerMode. The
 * constructor never fills those two fields, so their values come only from deserialized input.
 */
#nullable enable

using System.Xml.Serialization;

using OblaRo.Drawing;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("PresentationBackgroundSettings")]
public class PresentationBackgroundSettingsDto :
	DataTransferObject<PresentationBackgroundSettings> {

	#region *** Construction ***

	public PresentationBackgroundSettingsDto() { }

	public PresentationBackgroundSettingsDto(PresentationBackgroundSettings s) {
		Color = Dto.Create(s.Color);
		ImageFileName = s.ImageFileName;
		Fit = Dto.Create(s.Fit);
		ViewerMode = Dto.Create(s.ViewerMode);
	}

	#endregion

	#region *** Implemented abstracts ***

	public override void CopyTo(PresentationBackgroundSettings destination, bool deepCopy = false) {
		if (Color.TryGetValue(out var color)) {
			destination.Color = color;
		}
		// A Kind of SolidColor clears the image even when ImageFileName is present. Otherwise a
		// null name leaves the destination's image unchanged.
		if (Kind.TryGetValue(out var kind) && kind == LegacyPresentationBackgroundKind.SolidColor) {
			destination.ImageFileName = null;
		}
		else if (ImageFileName is not null) {
			destination.ImageFileName = ImageFileName;
		}
		if (Fit.TryGetValue(out var fit)) {
			destination.Fit = fit;
		}
		// An explicit ViewerMode takes precedence, and IsShownInViewer matters only when
		// ViewerMode is absent. Only a false value maps to WhenOnAir, while true changes nothing.
		if (ViewerMode.TryGetValue(out var viewerMode)) {
			destination.ViewerMode = viewerMode;
		}
		else if (IsShownInViewer.TryGetValue(out var isShownInViewer) && !isShownInViewer) {
			destination.ViewerMode = PresentationBackgroundViewerMode.WhenOnAir;
		}
	}

	#endregion

	#region *** Public properties ***

	public ValueDto<Color> Color { get; set; }

	public string? ImageFileName { get; set; }

	public ValueDto<PresentationBackgroundFit> Fit { get; set; }

	public ValueDto<PresentationBackgroundViewerMode> ViewerMode { get; set; }

	public ValueDto<LegacyPresentationBackgroundKind> Kind { get; set; }

	public ValueDto<bool> IsShownInViewer { get; set; }

	#endregion

}
