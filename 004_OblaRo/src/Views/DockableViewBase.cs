/*
 * Base for dockable pane views. It caps height at 3000, lets Ctrl+Tab move through the pane and
 * then out of it, keeps the pane's own focus scope and reports itself to automation as a pane.
 */
using OblaRo.ViewModels;

using System.Windows.Automation.Peers;
using System.Windows.Input;

namespace OblaRo.Views;

[DockablePresentation]
public class DockableViewBase<TViewModel>
	: ViewBase<TViewModel>
	where TViewModel : class, IDockableViewModel
{
	public DockableViewBase()
	{
		MaxHeight = 3000;
		KeyboardNavigation.SetControlTabNavigation(this, KeyboardNavigationMode.Continue);
		FocusManager.SetIsFocusScope(this, true);
	}

	protected override AutomationPeer OnCreateAutomationPeer()
	{
		return new ViewAutomationPeer(this, AutomationControlType.Pane);
	}
}
