// Stand-in for AvalonEdit (not served here): positions in the text area's text as laid out. Visual
// positions are in document coordinates: the text box's character rectangle plus the scroll offset.
using System.Windows;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class TextView
{
	private readonly TextArea _textArea;

	internal TextView(TextArea textArea) => _textArea = textArea;

	public Vector ScrollOffset => new(_textArea.HorizontalOffset, _textArea.VerticalOffset);

	public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
	{
		var text = _textArea.Text;
		var lineStart = 0;
		for (var line = 1; line < position.Line && lineStart <= text.Length; line++)
		{
			var next = text.IndexOf('\n', lineStart);
			if (next < 0)
				break;
			lineStart = next + 1;
		}

		var offset = Math.Clamp(lineStart + position.Column - 1, 0, text.Length);
		var rect = _textArea.GetRectFromCharacterIndex(offset);
		if (rect.IsEmpty)
			return default;

		var y = yPositionMode switch
		{
			VisualYPosition.LineBottom or VisualYPosition.TextBottom or VisualYPosition.Baseline => rect.Bottom,
			VisualYPosition.LineMiddle or VisualYPosition.TextMiddle => rect.Top + rect.Height / 2,
			_ => rect.Top
		};

		return new Point(rect.Left, y) + ScrollOffset;
	}

	/// <summary>A point of the view in the coordinates of <paramref name="relativeTo"/>.</summary>
	public Point TranslatePoint(Point point, UIElement relativeTo) => _textArea.TranslatePoint(point, relativeTo);
}
