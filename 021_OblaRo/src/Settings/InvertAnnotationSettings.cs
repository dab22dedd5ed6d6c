/*
 * After the base filled defaults are applied, this uses no stroke, an opaque white fill and
 * Exclusion blending.
 */
using OblaRo.Drawing;

namespace OblaRo.Settings;

public class InvertAnnotationSettings : FilledAnnotationSettings
{
	public override void SetDefaults()
	{
		base.SetDefaults();
		StrokeThickness = 0f;
		FillColor = Colors.White;
		Opacity = 1f;
		BlendMode = BlendMode.Exclusion;
	}
}
