/*
 * Dock region code-behind. It shows itself to UI Automation as a group and passes the
 * open-default-workspace click to its view model. It also marks some dock manager key combinations
 * as handled.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class DockView
{
	public DockView()
	{
		InitializeComponent();
	}

	protected override AutomationPeer OnCreateAutomationPeer()
	{
		return new ViewAutomationPeer(this, AutomationControlType.Group);
	}

	private void HandleOpenDefaultWorkspaceClick(object sender, RoutedEventArgs e) => ViewModel?.OpenDefaultWorkspace().HandleFaulted(LogAspect.View);

	/// <summary>
	/// Full keyboard navigation lets every key through untouched. Otherwise only valid hotkeys are
	/// checked here.
	/// </summary>
	private void DockManager_KeyDown(object sender, KeyEventArgs e)
	{
		if (Globals.IsFullKeyboardNavigationEnabled)
		{
			return;
		}

		if (WpfKeyHelper.IsValidHotkey(e))
		{
			var key = WpfKeyHelper.GetKey(e);
			var modifiers = WpfKeyHelper.GetModifierKeys(e);

			// HasFlag also matches extra modifiers, so Ctrl+Shift+Tab counts as Ctrl+Tab here.
			var isCtrlAndTab = key == Key.Tab && modifiers.HasFlag(ModifierKeys.Control);
			var isAltAndF7 = key == Key.F7 && modifiers.HasFlag(ModifierKeys.Alt);

			if (isCtrlAndTab
				|| isAltAndF7)
			{
				// Marks Ctrl+Tab and Alt+F7 as handled, so handlers that skip handled events
				// ignore them.
				e.Handled = true;
			}
		}
	}
}
