using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;
using System;

namespace OblaRo.Commands;

/// <summary>
/// This command shows the given timeline view model in a new tab. It accepts
/// no additional parameter.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowTimelineScriptsSidebarViewCommand))]
public class ShowTimelineScriptsSidebarViewCommand : ShowMediaSidebarViewCommandBase<TimelineScript>, IShowTimelineScriptsSidebarViewCommand
{
    /// <summary>
    /// The injected factory builds timeline script sidebars from MediaTreeSettings.
    /// </summary>
    public ShowTimelineScriptsSidebarViewCommand(
        Func<MediaTreeSettings, ITimelineScriptsSidebarViewModel> sidebarFactory,
        ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show All Timelines in New Tab";
        // The two-line label reads "Show Timelines" over "in New Tab", without "All".
        DisplayNameMultiLine = "Show Timelines" + Str.Nl + "in New Tab";
    }
}
