using System.Windows;
using System.Windows.Automation;

namespace OblaRo.Views
{

/// <summary>
/// Identifies an OblaRo dialog window as a dialog to UI Automation.
/// </summary>
internal static class DialogAccessibility
{
    /// <summary>
    /// Marks <paramref name="window"/> as a dialog in the UI Automation tree.
    /// </summary>
	public static void MarkAsDialog(Window window) => AutomationProperties.SetIsDialog(window, true);
}

}
