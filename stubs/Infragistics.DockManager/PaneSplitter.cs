// Stand-in for Infragistics' WPF dock manager (not served here): the bar dragged to resize panes.
// With ShowsPreview the new size applies when the drag ends, otherwise while dragging.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Infragistics.Windows.DockManager;

public abstract class PaneSplitter : Thumb
{
	internal const double Thickness = 5;

	public static readonly DependencyProperty ShowsPreviewProperty = DependencyProperty.Register(
		nameof(ShowsPreview), typeof(bool), typeof(PaneSplitter), new FrameworkPropertyMetadata(true));

	private static readonly ControlTemplate PlainTemplate = CreateTemplate();

	protected PaneSplitter()
	{
		Template = PlainTemplate;
		Background = Brushes.Transparent;
		DragDelta += (_, e) =>
		{
			if (!ShowsPreview)
				Resize(e.HorizontalChange, e.VerticalChange);
		};
		DragCompleted += (_, e) =>
		{
			if (ShowsPreview && !e.Canceled)
				Resize(e.HorizontalChange, e.VerticalChange);
		};
	}

	/// <summary>Cursor over a horizontal bar (resizes up and down).</summary>
	public static Cursor HorizontalSplitterCursor { get; } = Cursors.SizeNS;

	/// <summary>Cursor over a vertical bar (resizes left and right).</summary>
	public static Cursor VerticalSplitterCursor { get; } = Cursors.SizeWE;

	public bool ShowsPreview
	{
		get => (bool)GetValue(ShowsPreviewProperty);
		set => SetValue(ShowsPreviewProperty, value);
	}

	/// <summary>Vertical: a vertical bar between side-by-side panes.</summary>
	internal void SetBarOrientation(Orientation orientation)
	{
		var vertical = orientation == Orientation.Vertical;
		Width = vertical ? Thickness : double.NaN;
		Height = vertical ? double.NaN : Thickness;
		Cursor = vertical ? VerticalSplitterCursor : HorizontalSplitterCursor;
	}

	protected abstract void Resize(double horizontalChange, double verticalChange);

	private static ControlTemplate CreateTemplate()
	{
		var border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
		var template = new ControlTemplate(typeof(PaneSplitter)) { VisualTree = border };
		template.Seal();
		return template;
	}
}
