using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.Threading;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// A view model for a time line scripts sidebar view.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITimelineScriptsSidebarViewModel), typeof(TimelineScriptsSidebarViewModel))]
public class TimelineScriptsSidebarViewModel
    : MediaSidebarViewModelBase<TimelineScript>,
      ITimelineScriptsSidebarViewModel
{
    /// <summary>
    /// Initializes a new instance of the TimelineScriptsSidebarViewModel class.
    /// </summary>
    /// <param name="context">
    /// The context which provides data for this view model.
    /// </param>
    public TimelineScriptsSidebarViewModel(IMediaTreeContext<TimelineScript> context)
        : base(context)
    {
        // The sidebar starts out with root-level drops disallowed.
        TreeRoot.IsDropAllowedInRoot = false;
        CanAdd = true;
        AddCaption = "New Timeline...";
    }

    /// <see cref="IMediaSidebarViewModel.OnAdd"/>
    protected override async Task OnAdd()
    {
        var timeline = await AddRecord("New Timeline", "TL1");
        // There is no HasParent check here, unlike the notebooks sidebar. Any new timeline is
        // inserted when the sidebar is filtered and not auto loading.
        if (timeline is not null && !ShowAllRecords && !AutoLoad)
        {
            try
            {
                using var token = ViewModelContext.LoadOp.CreateToken(cancelPrior: false);
                await token.Run<IReadOnlyArray<ICaseRecord>>([timeline], (r, _) => TreeItems.TryAddItems(r));
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the add quietly. The timeline record already exists at this
                // point.
                return;
            }
        }
    }
}
