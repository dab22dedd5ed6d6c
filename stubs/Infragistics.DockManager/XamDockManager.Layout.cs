// Stand-in for Infragistics' WPF dock manager (not served here): saving and loading the layout as
// XML of the stand-in's own form. Content panes are matched by Name; LoadLayout reuses the panes
// of the current layout that it names and raises InitializePaneContent for each pane it creates.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Infragistics.Windows.DockManager.Events;

namespace Infragistics.Windows.DockManager;

public partial class XamDockManager
{
	private const string LayoutElement = "xamDockManagerLayout";
	private static readonly string[] LayoutElements = ["splitPane", "tabGroup", "contentPane"];

	/// <summary>The current layout as XML.</summary>
	public string SaveLayout()
	{
		var layout = new XElement(LayoutElement, new XAttribute("version", 1));
		foreach (var root in Panes)
		{
			var element = Save(root);
			element.Add(new XAttribute("location", GetInitialLocation(root)));
			if (root.FloatingLocation is { } location)
			{
				element.Add(new XAttribute("floatingLeft", Format(location.X)), new XAttribute("floatingTop", Format(location.Y)));
			}

			element.Add(new XAttribute("floatingWidth", Format(root.FloatingSize.Width)),
				new XAttribute("floatingHeight", Format(root.FloatingSize.Height)));
			layout.Add(element);
		}

		return layout.ToString();
	}

	/// <summary>Replaces the layout with one saved by SaveLayout.</summary>
	public void LoadLayout(string layout)
	{
		var document = XElement.Parse(layout);
		if (document.Name.LocalName != LayoutElement)
			throw new FormatException($"Not a dock manager layout: the root element is <{document.Name.LocalName}>.");

		var unknown = document.Descendants().FirstOrDefault(e => !LayoutElements.Contains(e.Name.LocalName));
		if (unknown is not null)
			throw new FormatException($"Unknown element <{unknown.Name.LocalName}> in the dock manager layout.");

		if (document.Elements().Any(e => e.Name.LocalName != "splitPane"))
			throw new FormatException("The dock manager layout holds something other than split panes at its top.");

		var existing = new Dictionary<string, ContentPane>();
		foreach (var pane in GetPanes(PaneNavigationOrder.VisibleOrder).Where(p => !string.IsNullOrEmpty(p.Name)))
			existing.TryAdd(pane.Name, pane);

		var created = new List<ContentPane>();
		var roots = new List<SplitPane>();
		foreach (var element in document.Elements())
		{
			var root = (SplitPane)Load(element, existing, created);
			SetInitialLocation(root, Enum.TryParse<InitialPaneLocation>((string?)element.Attribute("location"), out var location) ? location : InitialPaneLocation.DockedLeft);
			if (ParseDouble(element, "floatingLeft") is { } left && ParseDouble(element, "floatingTop") is { } top)
				root.FloatingLocation = new Point(left, top);
			if (ParseDouble(element, "floatingWidth") is { } width && ParseDouble(element, "floatingHeight") is { } height)
				root.FloatingSize = new Size(width, height);
			roots.Add(root);
		}

		Panes.Clear();
		foreach (var root in roots)
			Panes.Add(root);

		foreach (var pane in created)
			RaiseEvent(new InitializePaneContentEventArgs(pane) { RoutedEvent = InitializePaneContentEvent });
	}

	private static XElement Save(FrameworkElement element)
	{
		XElement saved;
		switch (element)
		{
			case SplitPane split:
				saved = new XElement("splitPane", new XAttribute("orientation", split.SplitterOrientation));
				saved.Add(split.Panes.Where(p => p is not ContentPanePlaceholder).Select(Save));
				break;
			case TabGroupPane group:
				saved = new XElement("tabGroup");
				if (group.SelectedItem is ContentPane { Name.Length: > 0 } selected)
					saved.Add(new XAttribute("selected", selected.Name));
				saved.Add(group.Items.OfType<ContentPane>().Select(Save));
				break;
			case ContentPane pane:
				saved = new XElement("contentPane",
					new XAttribute("serializationId", pane.SerializationId ?? string.Empty),
					new XAttribute("closeAction", pane.CloseAction),
					new XAttribute("visible", pane.Visibility != Visibility.Collapsed));
				if (pane.Header is string header)
					saved.Add(new XAttribute("header", header));
				break;
			default:
				throw new InvalidOperationException($"A {element.GetType().Name} can't be saved in a dock manager layout.");
		}

		if (!string.IsNullOrEmpty(element.Name))
			saved.Add(new XAttribute("name", element.Name));
		saved.Add(new XAttribute("relativeSize", Format(SplitPane.GetRelativeSize(element))));
		if (!double.IsNaN(element.Width))
			saved.Add(new XAttribute("width", Format(element.Width)));
		if (!double.IsNaN(element.Height))
			saved.Add(new XAttribute("height", Format(element.Height)));
		return saved;
	}

	private static FrameworkElement Load(XElement element, Dictionary<string, ContentPane> existing, List<ContentPane> created)
	{
		var name = (string?)element.Attribute("name") ?? string.Empty;
		FrameworkElement loaded;
		switch (element.Name.LocalName)
		{
			case "splitPane":
				var split = new SplitPane();
				if (Enum.TryParse<Orientation>((string?)element.Attribute("orientation"), out var orientation))
					split.SplitterOrientation = orientation;
				foreach (var child in element.Elements())
					split.Panes.Add(Load(child, existing, created));
				loaded = split;
				break;
			case "tabGroup":
				var group = new TabGroupPane();
				foreach (var child in element.Elements("contentPane"))
					group.Items.Add(Load(child, existing, created));
				var selectedName = (string?)element.Attribute("selected");
				group.SelectedItem = group.Items.OfType<ContentPane>().FirstOrDefault(p => p.Name == selectedName) ?? group.SelectedItem;
				loaded = group;
				break;
			default:
				if (existing.Remove(name, out var pane))
				{
					pane.Placeholder = null;
					RemoveFromLayout(pane, null);
				}
				else
				{
					pane = new ContentPane();
					created.Add(pane);
				}

				pane.SerializationId = (string?)element.Attribute("serializationId") ?? string.Empty;
				if (Enum.TryParse<PaneCloseAction>((string?)element.Attribute("closeAction"), out var closeAction))
					pane.CloseAction = closeAction;
				if ((string?)element.Attribute("header") is { } header)
					pane.Header = header;
				pane.Visibility = (string?)element.Attribute("visible") == "false" ? Visibility.Collapsed : Visibility.Visible;
				loaded = pane;
				break;
		}

		loaded.Name = name;
		if (ParseDouble(element, "relativeSize") is { } relativeSize)
			SplitPane.SetRelativeSize(loaded, relativeSize);
		loaded.Width = ParseDouble(element, "width") ?? double.NaN;
		loaded.Height = ParseDouble(element, "height") ?? double.NaN;
		return loaded;
	}

	private static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

	private static double? ParseDouble(XElement element, string attribute) =>
		double.TryParse((string?)element.Attribute(attribute), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
			? value
			: null;
}
