/*
 * Opens a new designation dashboard tab on every run; the inherited base builds the view model and
 * docks it in the middle.
 */
using OblaRo.ViewModels.Designations;
using System;

namespace OblaRo.Commands;

/// <summary>
/// This command opens a new instance of the designation dashboard.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowDashboardViewCommand))]
public class ShowDashboardViewCommand : ShowDockableViewCommandBase<IDesignationDashboardViewModel>, IShowDashboardViewCommand
{
    public ShowDashboardViewCommand(
        Func<IDesignationDashboardViewModel> factory,
        ICommandContext commandContext) : base(factory, commandContext)
    {
        DisplayName = "Show Designation Dashboard";
        // Str.Nl splits the label across two lines for layouts that use the multi-line name.
        DisplayNameMultiLine = "Show Designation" + Str.Nl + "Dashboard";
    }
}
