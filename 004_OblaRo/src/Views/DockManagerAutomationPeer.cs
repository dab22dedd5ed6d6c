/*
 * Automation peer that keeps the XamDockManager peer's behaviour but reports its control type as
 * "Dockable Pane Region".
 */
using Infragistics.Windows.Automation.Peers.DockManager;
using Infragistics.Windows.DockManager;

namespace OblaRo.Views;

public class DockManagerAutomationPeer
	: XamDockManagerAutomationPeer
{
	public DockManagerAutomationPeer(XamDockManager owner)
		: base(owner)
	{

	}

	protected override string GetLocalizedControlTypeCore()
	{
		return "Dockable Pane Region";
	}
}
