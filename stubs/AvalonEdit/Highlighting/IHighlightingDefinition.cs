// Stand-in for AvalonEdit (not served here): a syntax highlighting definition.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
	string Name { get; }
}
