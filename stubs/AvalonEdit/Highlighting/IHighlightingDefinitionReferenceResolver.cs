// Stand-in for AvalonEdit (not served here): finds a definition by name, for imports between definitions.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinitionReferenceResolver
{
	IHighlightingDefinition? GetDefinition(string name);
}
