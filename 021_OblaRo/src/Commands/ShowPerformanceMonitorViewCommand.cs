/*
 * Registers a singleton command that shows the dockable performance monitor panel. It hands the
 * view model factory and command context to ShowDockableViewCommandBase. The constructor only sets
 * the display name and the search keywords.
 */
using OblaRo.ViewModels.Diagnostics;
using OblaRo.Threading;
using OblaRo.Services;
using System;

namespace OblaRo.Commands;

/// <summary>
/// Shows the dockable Performance Monitor panel.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPerformanceMonitorViewCommand))]
public class ShowPerformanceMonitorViewCommand : ShowDockableViewCommandBase<IPerformanceMonitorViewModel>, IShowPerformanceMonitorViewCommand
{
    public ShowPerformanceMonitorViewCommand(
        Func<IPerformanceMonitorViewModel> factory,
        ICommandContext commandContext)
        : base(factory, commandContext)
    {
        DisplayName = "Show Performance Monitor";
        SearchHints = "fps frame time render loop obsidian graphics backend angle diagnostics performance";
    }
}
