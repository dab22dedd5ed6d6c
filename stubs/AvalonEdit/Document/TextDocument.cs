// Stand-in for AvalonEdit (not served here): the text of an editor, edited in its text area so that
// changes join the text box's undo history.
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Document;

public sealed class TextDocument
{
	private readonly TextArea _textArea;

	internal TextDocument(TextArea textArea) => _textArea = textArea;

	public string Text
	{
		get => _textArea.Text;
		set => _textArea.Text = value ?? string.Empty;
	}

	public int TextLength => _textArea.Text.Length;

	/// <summary>Replaces <paramref name="length"/> characters at <paramref name="offset"/>; a caret after them moves with the text.</summary>
	public void Replace(int offset, int length, string text)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(offset);
		ArgumentOutOfRangeException.ThrowIfNegative(length);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(offset + length, TextLength);

		text ??= string.Empty;
		var caret = _textArea.CaretIndex;
		_textArea.Select(offset, length);
		_textArea.SelectedText = text;

		_textArea.CaretIndex = caret >= offset + length
			? caret + text.Length - length
			: caret > offset ? offset + text.Length : caret;
	}
}
