// Stand-in for AvalonEdit (not served here): reads an XSHD highlighting file (SyntaxDefinition root
// element, Color elements, Import elements naming other definitions).
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

public static class HighlightingLoader
{
	public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
	{
		var root = XDocument.Load(reader).Root;
		if (root is null || root.Name.LocalName != "SyntaxDefinition")
			throw new HighlightingDefinitionInvalidException("An XSHD file has a SyntaxDefinition root element.");

		var name = (string?)root.Attribute("name");
		if (string.IsNullOrEmpty(name))
			throw new HighlightingDefinitionInvalidException("The SyntaxDefinition has no name.");

		var colors = new Dictionary<string, Color?>();
		foreach (var color in root.Descendants().Where(e => e.Name.LocalName == "Color"))
		{
			var colorName = (string?)color.Attribute("name")
				?? throw new HighlightingDefinitionInvalidException("A named Color has no name.");
			colors[colorName] = ParseColor((string?)color.Attribute("foreground"));
		}

		var imports = new List<IHighlightingDefinition>();
		foreach (var import in root.Descendants().Where(e => e.Name.LocalName == "Import"))
		{
			// "Definition/RuleSet" names a rule set of another definition; a bare name, one of this file.
			var ruleSet = (string?)import.Attribute("ruleSet") ?? string.Empty;
			if (!ruleSet.Contains('/'))
				continue;

			var definitionName = ruleSet[..ruleSet.IndexOf('/')];
			imports.Add(resolver.GetDefinition(definitionName)
				?? throw new HighlightingDefinitionInvalidException($"The imported definition '{definitionName}' is not known."));
		}

		// This stub keeps only the name, the named colours and the imports of other definitions,
		// then registers the result with a HighlightingManager resolver. AvalonEdit's loader also
		// builds the rule sets and spans, and registers nothing.
		var definition = new XshdHighlightingDefinition(name, colors, imports);
		(resolver as HighlightingManager)?.Register(definition);
		return definition;
	}

	private static Color? ParseColor(string? text)
	{
		if (string.IsNullOrEmpty(text))
			return null;

		try
		{
			return (Color)ColorConverter.ConvertFromString(text);
		}
		catch (FormatException)
		{
			throw new HighlightingDefinitionInvalidException($"'{text}' is not a colour.");
		}
	}
}
