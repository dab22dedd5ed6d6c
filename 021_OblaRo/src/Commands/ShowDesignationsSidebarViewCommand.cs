using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using System;

namespace OblaRo.Commands;

/// <summary>
/// This command shows the given details view model in a new tab. It accepts
/// no additional parameter.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowDesignationsSidebarViewCommand))]
public class ShowDesignationsSidebarViewCommand : ShowMediaSidebarViewCommandBase<DesignationScript>, IShowDesignationsSidebarViewCommand
{
    /// <summary>
    /// The injected factory builds designation sidebars from MediaTreeSettings.
    /// </summary>
    public ShowDesignationsSidebarViewCommand(
        Func<MediaTreeSettings, IDesignationsSidebarViewModel> sidebarFactory,
        ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Designations in New Tab";
        // The two-line label splits the same text before "in New Tab".
        DisplayNameMultiLine = "Show All Designations" + Str.Nl + "in New Tab";
    }
}
