// Stand-in for AvalonEdit (not served here): the definitions known by name. The stand-in ships no
// built-in definitions; a definition loaded with the manager as resolver is registered under its name.
namespace ICSharpCode.AvalonEdit.Highlighting;

public class HighlightingManager : IHighlightingDefinitionReferenceResolver
{
	private readonly Dictionary<string, IHighlightingDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

	public static HighlightingManager Instance { get; } = new();

	/// <summary>The definition registered under the name, or null.</summary>
	public IHighlightingDefinition? GetDefinition(string name)
	{
		lock (_definitions)
		{
			return _definitions.GetValueOrDefault(name);
		}
	}

	internal void Register(IHighlightingDefinition definition)
	{
		lock (_definitions)
		{
			_definitions[definition.Name] = definition;
		}
	}
}
