using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Controls.Images;

/// <summary>
/// The info icon of a message: a letter i in a circle.
/// </summary>
public class AlertInfo : Border
{
	public AlertInfo()
	{
		Width = 32;
		Height = 32;
		CornerRadius = new CornerRadius(16);
		BorderThickness = new Thickness(2);
		BorderBrush = SystemColors.ControlTextBrush;
		Child = new TextBlock
		{
			Text = "i",
			FontSize = 20,
			FontWeight = FontWeights.Bold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
	}
}
