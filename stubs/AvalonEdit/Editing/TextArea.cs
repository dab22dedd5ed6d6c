// Stand-in for AvalonEdit (not served here): the editing area, a WPF text box that takes returns and
// tabs. TextEntering comes before typed text goes in (handling it keeps the text out), TextEntered after.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : TextBox
{
	public static readonly DependencyProperty SelectionForegroundProperty = DependencyProperty.Register(
		nameof(SelectionForeground), typeof(Brush), typeof(TextArea),
		new PropertyMetadata(null, (d, e) => ((TextArea)d).SetCurrentValue(SelectionTextBrushProperty, e.NewValue)));

	public static readonly DependencyProperty SelectionBorderProperty = DependencyProperty.Register(
		nameof(SelectionBorder), typeof(Pen), typeof(TextArea));

	public static readonly DependencyProperty SelectionCornerRadiusProperty = DependencyProperty.Register(
		nameof(SelectionCornerRadius), typeof(double), typeof(TextArea), new PropertyMetadata(3.0));

	public TextArea()
	{
		AcceptsReturn = true;
		AcceptsTab = true;
		TextWrapping = TextWrapping.NoWrap;
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		Caret = new Caret(this);
		TextView = new TextView(this);
	}

	public event TextCompositionEventHandler? TextEntering;

	public event TextCompositionEventHandler? TextEntered;

	public Caret Caret { get; }

	public TextView TextView { get; }

	/// <summary>The brush of selected text; null leaves the text its own colour.</summary>
	public Brush? SelectionForeground
	{
		get => (Brush?)GetValue(SelectionForegroundProperty);
		set => SetValue(SelectionForegroundProperty, value);
	}

	/// <summary>Kept for callers; the text box draws no border around the selection.</summary>
	public Pen? SelectionBorder
	{
		get => (Pen?)GetValue(SelectionBorderProperty);
		set => SetValue(SelectionBorderProperty, value);
	}

	/// <summary>Kept for callers; the text box draws the selection with square corners.</summary>
	public double SelectionCornerRadius
	{
		get => (double)GetValue(SelectionCornerRadiusProperty);
		set => SetValue(SelectionCornerRadiusProperty, value);
	}

	protected override void OnPreviewTextInput(TextCompositionEventArgs e)
	{
		base.OnPreviewTextInput(e);
		if (!e.Handled)
			TextEntering?.Invoke(this, e);
	}

	protected override void OnTextInput(TextCompositionEventArgs e)
	{
		base.OnTextInput(e);
		TextEntered?.Invoke(this, e);
	}
}
