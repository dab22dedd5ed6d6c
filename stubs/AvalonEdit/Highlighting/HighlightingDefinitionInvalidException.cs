// Stand-in for AvalonEdit (not served here): thrown for an XSHD file that can't be read.
namespace ICSharpCode.AvalonEdit.Highlighting;

public class HighlightingDefinitionInvalidException : Exception
{
	public HighlightingDefinitionInvalidException(string message)
		: base(message)
	{
	}
}
