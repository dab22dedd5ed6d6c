using OblaRo.ViewModels.Diagnostics;
using System;

#nullable enable

namespace OblaRo.Commands;

/// <summary>
/// This command opens a new instance of the OblaRo log viewer.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowLogViewCommand))]
public class ShowLogViewCommand : ShowDockableViewCommandBase<ILogViewModel>, IShowLogViewCommand
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ShowLogViewCommand"/> class.
    /// </summary>
    /// <param name="factory"></param>
    /// <param name="commandContext"></param>
    public ShowLogViewCommand(
        Func<ILogViewModel> factory,
        ICommandContext commandContext) : base(factory, commandContext)
    {
        // Each execution opens another log viewer docked in the middle area, because the base
        // command never reuses an instance.
        DisplayName = "Show Log";
    }
}
