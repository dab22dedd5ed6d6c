// Stand-in for AvalonEdit (not served here): a definition read from an XSHD file: its name, its
// named colours and the names of the definitions it imports.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting;

internal sealed class XshdHighlightingDefinition : IHighlightingDefinition
{
	public XshdHighlightingDefinition(string name, IReadOnlyDictionary<string, Color?> namedColors, IReadOnlyList<IHighlightingDefinition> imports)
	{
		Name = name;
		NamedColors = namedColors;
		Imports = imports;
	}

	public string Name { get; }

	/// <summary>The foreground of each named colour; null where it sets none.</summary>
	public IReadOnlyDictionary<string, Color?> NamedColors { get; }

	public IReadOnlyList<IHighlightingDefinition> Imports { get; }

	public override string ToString() => Name;
}
