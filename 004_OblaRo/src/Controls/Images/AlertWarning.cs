using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Controls.Images;

/// <summary>
/// The warning icon of a message: an exclamation mark in a circle.
/// </summary>
public class AlertWarning : Border
{
	public AlertWarning()
	{
		Width = 32;
		Height = 32;
		CornerRadius = new CornerRadius(16);
		BorderThickness = new Thickness(2);
		BorderBrush = SystemColors.ControlTextBrush;
		Child = new TextBlock
		{
			Text = "!",
			FontSize = 20,
			FontWeight = FontWeights.Bold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
	}
}
