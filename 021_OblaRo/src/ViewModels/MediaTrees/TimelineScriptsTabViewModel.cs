using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Properties;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A view model that contains time line scripts.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITimelineScriptsTabViewModel))]
public class TimelineScriptsTabViewModel
    : MediaTabViewModelBase<TimelineScript, ITimelineScriptsSidebarViewModel>,
      ITimelineScriptsTabViewModel
{
    /// <summary>
    /// Gets the command parameter that will be used to support importing timelines.
    /// </summary>
    /// <value>
    /// The command parameter that will be used to support importing timelines.
    /// </value>
    public ImportCommandParameter ImportTimelineScriptsCommandParameter { get; }
        = new ImportCommandParameter { Format = ImportFormat.TimelineScripts };

    /// <summary>
    /// Initializes a new instance of the TimelineScriptsTabViewModel class.
    /// </summary>
    /// <param name="context">
    /// The context which provides data for this view model.
    /// </param>
    public TimelineScriptsTabViewModel(IMediaTreeContext<TimelineScript> context)
        : base(context)
    {
        // The tab caption is fixed here rather than taken from resources.
        DisplayName = "Timelines";
    }

    /// <see cref="IMediaTabViewModel.OnAdd"/>
    protected override Task OnAdd()
    {
        // The tab passes the same arguments as the timelines sidebar, so timelines added from
        // either place start out alike.
        return AddRecord("New Timeline", "TL1");
    }

    /// <see cref="MediaTabViewModelBase{T, TSidebar}.GetSidebarCommand"/>
    protected override ICommand<IShowMediaSidebarViewCommandParameter> GetSidebarCommand()
    {
        // This is the command the base class uses to open the timelines sidebar for this tab.
        return Commands.ShowTimelineScriptsSidebar;
    }
}
