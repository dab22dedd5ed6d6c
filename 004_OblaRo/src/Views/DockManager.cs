/*
 * Subclasses XamDockManager only so that UI Automation gets a DockManagerAutomationPeer in place
 * of the default peer.
 */
using Infragistics.Windows.Automation.Peers.DockManager;
using Infragistics.Windows.DockManager;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace OblaRo.Views;

public class DockManager
	: XamDockManager
{
	protected override AutomationPeer OnCreateAutomationPeer()
	{
		return new DockManagerAutomationPeer(this);
	}
}
