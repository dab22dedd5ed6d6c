using OblaRo.Models;
using OblaRo.ViewModels.Designations;
using System;

namespace OblaRo.Commands;

/// <summary>
/// This command opens a new instance of the designation editor for the given designation script.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowDesignationEditorViewCommand))]
public class ShowDesignationEditorViewCommand : ShowDockableViewCommandBase<IDesignationEditorViewModel>, IShowDesignationEditorViewCommand
{
    public ShowDesignationEditorViewCommand(
        Func<IDesignationEditorViewModel> factory,
        ICommandContext commandContext) : base(factory, commandContext)
    {
        // Each execution creates a new editor from the factory and docks it in the middle area.
        DisplayName = "Show Designation Editor";
    }
}
