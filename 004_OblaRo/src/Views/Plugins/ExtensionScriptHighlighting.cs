using System.IO;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using OblaRo.Logging;

namespace OblaRo.Views.Plugins;

/// <summary>
/// Applies OblaRo's JavaScript highlighting theme to the script editor. The syntax colours live in the
/// embedded <c>JavaScript-Dark.xshd</c> and the selection brush is bound to a theme resource.
/// </summary>
public static class ExtensionScriptHighlighting
{
	private const string ResourceName = "OblaRo.Views.Plugins.JavaScript-Dark.xshd";

	private const string SelectionBrushKey = "OblaRo.Brush.Accent.Alpha66";

	/// <summary>
	/// Lazy makes the resource load once per process; a failed load caches null, and the built-in
	/// definition is then used.
	/// </summary>
	private static readonly Lazy<IHighlightingDefinition?> _javaScript = new(Load);

	/// <summary>Returns the embedded JavaScript definition, falling back to the built-in one when unavailable.</summary>
	public static IHighlightingDefinition? JavaScript => _javaScript.Value ?? HighlightingManager.Instance.GetDefinition("JavaScript");

	/// <summary>Applies the JavaScript highlighting theme and resource-bound selection colours to the editor instance.</summary>
	public static void Apply(TextEditor editor)
	{
		editor.SyntaxHighlighting = JavaScript;
		editor.Options.EnableHyperlinks = false;
		editor.Options.EnableEmailHyperlinks = false;

		// Leave the selection foreground unset so selected text keeps its syntax colours;
		// the selection fill alone provides the highlight.
		var textArea = editor.TextArea;
		// Null foreground keeps token colours inside the selection, so only the fill marks it.
		textArea.SelectionForeground = null;
		textArea.SelectionBorder = null;
		textArea.SelectionCornerRadius = 2;

		// Resource-bound brush refreshes automatically on theme switch.
		textArea.SetResourceReference(TextArea.SelectionBrushProperty, SelectionBrushKey);
	}

	/// <summary>
	/// Returns null when the resource is missing or fails to parse, logging the parse failure, so
	/// the editor still opens.
	/// </summary>
	private static IHighlightingDefinition? Load()
	{
		try
		{
			using var stream = typeof(ExtensionScriptHighlighting).Assembly.GetManifestResourceStream(ResourceName);

			if (stream is null)
				return null;

			using var reader = XmlReader.Create(stream);
			// Registering against HighlightingManager lets the definition resolve imported rule
			// sets by name.
			return HighlightingLoader.Load(reader, HighlightingManager.Instance);
		}
		catch (Exception exception)
		{
			Log.Handle(exception, LogAspect.Exception);
			return null;
		}
	}
}
