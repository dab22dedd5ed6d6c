// Stand-in for Infragistics' WPF controls (not served here): the element inside a floating window.
// It shows its content without becoming its logical parent.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Infragistics.Windows.Controls;

public class ToolWindow : Control
{
	private readonly Border _border = new();
	private readonly ContentPresenter _presenter = new();

	public ToolWindow()
	{
		_border.Child = _presenter;
		_border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
		AddVisualChild(_border);
	}

	/// <summary>What the window shows.</summary>
	internal object? HostedContent
	{
		get => _presenter.Content;
		set => _presenter.Content = value;
	}

	protected override int VisualChildrenCount => 1;

	protected override Visual GetVisualChild(int index) =>
		index == 0 ? _border : throw new ArgumentOutOfRangeException(nameof(index));

	protected override Size MeasureOverride(Size constraint)
	{
		_border.Measure(constraint);
		return _border.DesiredSize;
	}

	protected override Size ArrangeOverride(Size arrangeBounds)
	{
		_border.Arrange(new Rect(arrangeBounds));
		return arrangeBounds;
	}
}
