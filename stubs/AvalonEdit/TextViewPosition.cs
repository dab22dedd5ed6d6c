// Stand-in for AvalonEdit (not served here): a caret position as line and column, both from 1.
namespace ICSharpCode.AvalonEdit;

public readonly struct TextViewPosition
{
	public TextViewPosition(int line, int column)
	{
		Line = line;
		Column = column;
	}

	public int Line { get; }

	public int Column { get; }
}
