// Stand-in for Infragistics' WPF dock manager (not served here): the automation peer of the dock manager.
using System.Windows.Automation.Peers;
using Infragistics.Windows.DockManager;

namespace Infragistics.Windows.Automation.Peers.DockManager;

public class XamDockManagerAutomationPeer : FrameworkElementAutomationPeer
{
	public XamDockManagerAutomationPeer(XamDockManager owner)
		: base(owner)
	{
	}

	protected override string GetClassNameCore() => nameof(XamDockManager);

	protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
}
