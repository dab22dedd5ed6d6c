// Stand-in for AvalonEdit (not served here): the editor control. It shows one TextArea (a WPF text
// box) and passes its text, caret and changes through.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

/// <summary>
/// Makes one TextArea the control's single logical and visual child, arranged at the control's full
/// size, with its colours bound to the editor's; text, caret and change events pass through, and
/// the IME option switches its input method.
/// </summary>
public class TextEditor : Control
{
	public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(
		nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor));

	public TextEditor()
	{
		TextArea = new TextArea();
		Document = new TextDocument(TextArea);
		Options = new TextEditorOptions();
		Options.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(TextEditorOptions.EnableImeSupport))
				InputMethod.SetIsInputMethodEnabled(TextArea, Options.EnableImeSupport);
		};

		TextArea.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
		TextArea.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
		TextArea.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
		AddLogicalChild(TextArea);
		AddVisualChild(TextArea);
	}

	public event EventHandler? TextChanged;

	public TextArea TextArea { get; }

	public TextDocument Document { get; }

	public TextEditorOptions Options { get; }

	public string Text
	{
		get => TextArea.Text;
		set => TextArea.Text = value ?? string.Empty;
	}

	/// <summary>The caret's offset in the text.</summary>
	public int CaretOffset
	{
		get => TextArea.CaretIndex;
		set => TextArea.CaretIndex = value;
	}

	/// <summary>The definition loaded for the text; the plain text box shows no colours for it.</summary>
	public IHighlightingDefinition? SyntaxHighlighting
	{
		get => (IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
		set => SetValue(SyntaxHighlightingProperty, value);
	}

	protected override IEnumerator LogicalChildren => new[] { TextArea }.GetEnumerator();

	protected override int VisualChildrenCount => 1;

	protected override Visual GetVisualChild(int index) =>
		index == 0 ? TextArea : throw new ArgumentOutOfRangeException(nameof(index));

	protected override Size MeasureOverride(Size constraint)
	{
		TextArea.Measure(constraint);
		return TextArea.DesiredSize;
	}

	protected override Size ArrangeOverride(Size arrangeBounds)
	{
		TextArea.Arrange(new Rect(arrangeBounds));
		return arrangeBounds;
	}
}
