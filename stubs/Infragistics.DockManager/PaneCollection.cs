// Stand-in for Infragistics' WPF dock manager (not served here): the pane collections. Clearing one
// removes its items one by one, so the owner sees every removed pane.
using System.Collections.ObjectModel;

namespace Infragistics.Windows.DockManager;

internal sealed class PaneCollection<T> : ObservableCollection<T>
{
	protected override void ClearItems()
	{
		while (Count > 0)
		{
			RemoveAt(Count - 1);
		}
	}
}
