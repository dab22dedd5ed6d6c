using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using System;

namespace OblaRo.Commands;

/// <summary>
/// This command shows the given details view model in a new tab. It accepts
/// no additional parameter.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowMediaScriptsSidebarViewCommand))]
public class ShowMediaScriptsSidebarViewCommand : ShowMediaSidebarViewCommandBase<MediaScript>, IShowMediaScriptsSidebarViewCommand
{
    /// <summary>
    /// The injected factory builds media script sidebars from MediaTreeSettings.
    /// </summary>
    public ShowMediaScriptsSidebarViewCommand(
        Func<MediaTreeSettings, IMediaScriptsSidebarViewModel> sidebarFactory,
        ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Media Scripts in New Tab";
        // The two-line label splits the same text before "in New Tab".
        DisplayNameMultiLine = "Show All Media Scripts" + Str.Nl + "in New Tab";
    }
}
