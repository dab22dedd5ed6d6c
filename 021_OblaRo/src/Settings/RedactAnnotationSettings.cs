/*
 * Redaction annotations default to an opaque white fill with no outline, applied after the base
 * defaults.
 */
using OblaRo.Drawing;

namespace OblaRo.Settings;

public class RedactAnnotationSettings : FilledAnnotationSettings
{
	public override void SetDefaults()
	{
		base.SetDefaults();
		StrokeThickness = 0;
		FillColor = Colors.White;
		Opacity = 1;
		BlendMode = BlendMode.Normal;
	}
}
