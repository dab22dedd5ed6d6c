using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using System;

namespace OblaRo.Commands;

/// <summary>
/// This command shows the given notebook view model in a new tab. It accepts
/// no additional parameter.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowNotebooksSidebarViewCommand))]
public class ShowNotebooksSidebarViewCommand : ShowMediaSidebarViewCommandBase<Notebook>, IShowNotebooksSidebarViewCommand
{
    /// <summary>
    /// The injected factory builds notebook sidebars from MediaTreeSettings.
    /// </summary>
    public ShowNotebooksSidebarViewCommand(
        Func<MediaTreeSettings, INotebooksSidebarViewModel> sidebarFactory,
        ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Notebooks in New Tab";
        // The two-line label splits the same text before "in New Tab".
        DisplayNameMultiLine = "Show All Notebooks" + Str.Nl + "in New Tab";
    }
}
