using System.Collections.Specialized;
using System.Windows.Controls;

namespace OblaRo.Views.Plugins;

/// <summary>
/// Auto-scrolling output log.
/// </summary>
public partial class ExtensionOutputPane : UserControl
{
	public ExtensionOutputPane()
	{
		InitializeComponent();

		((INotifyCollectionChanged)OutputItems.Items).CollectionChanged += HandleOutputChanged;

		// Land at the bottom once the pane is loaded.
		Loaded += (_, _) => OutputScroll.ScrollToEnd();
	}

	/// <summary>
	/// Only additions scroll to the end, so removals, replacements or a reset leave the scroll
	/// position where the reader put it.
	/// </summary>
	private void HandleOutputChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.Action == NotifyCollectionChangedAction.Add)
		{
			OutputScroll.ScrollToEnd();
		}
	}
}
