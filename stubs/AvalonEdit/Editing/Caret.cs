// Stand-in for AvalonEdit (not served here): the caret of a text area.
namespace ICSharpCode.AvalonEdit.Editing;

public sealed class Caret
{
	private readonly TextArea _textArea;

	internal Caret(TextArea textArea) => _textArea = textArea;

	public int Offset
	{
		get => _textArea.CaretIndex;
		set => _textArea.CaretIndex = value;
	}

	/// <summary>The caret's line and column, both from 1.</summary>
	public TextViewPosition Position
	{
		get
		{
			var offset = Math.Min(_textArea.CaretIndex, _textArea.Text.Length);
			var before = _textArea.Text.AsSpan(0, offset);
			var line = before.Count('\n') + 1;
			var lineStart = before.LastIndexOf('\n') + 1;
			return new TextViewPosition(line, offset - lineStart + 1);
		}
	}
}
