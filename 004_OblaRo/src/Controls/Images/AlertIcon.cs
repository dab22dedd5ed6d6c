using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Controls.Images;

/// <summary>
/// The icon of a message: its glyph in a circle.
/// </summary>
public abstract class AlertIcon : Border
{
	protected AlertIcon(string glyph)
	{
		Width = 32;
		Height = 32;
		CornerRadius = new CornerRadius(16);
		BorderThickness = new Thickness(2);
		BorderBrush = SystemColors.ControlTextBrush;
		Child = new TextBlock
		{
			Text = glyph,
			FontSize = 20,
			FontWeight = FontWeights.Bold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
	}
}
