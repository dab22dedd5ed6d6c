/*
 * Automation peer for a UserControl that reports whatever control type it was constructed with
 * instead of the UserControl default.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace OblaRo.Views
{
  public class ViewAutomationPeer : UserControlAutomationPeer
  {
    private AutomationControlType _type;

    public ViewAutomationPeer( UserControl owner, AutomationControlType type ) : base( owner )
    {
      _type = type;
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
      return _type;
    }
  }

}
