/*
 * Fixes the view base's view model type to IDockViewModel and adds no members.
 */
using OblaRo.ViewModels;

using System.Diagnostics.CodeAnalysis;
using System.Windows.Automation.Peers;

namespace OblaRo.Views;

public abstract class DockViewBase
	: ViewBase<IDockViewModel>
{
}
