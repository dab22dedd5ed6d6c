/*
 * Defines commands that open a new sidebar tab holding the one record selected in a notebook,
 * designation, media script or timeline script view. The four concrete classes are registered as
 * singletons. Each one only fixes the root record type, the tab and sidebar view-model types and
 * the display names. The shared generic class fills an empty parameter from the last focused tree
 * of a matching tab or sidebar type. The inherited base then reads the records and opens the
 * sidebar.
 */
using System;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Commands;

[ServiceRegistration(new[] { typeof(IShowNotebooksSidebarWithSelectedViewCommand) }, CreationPolicy.Singleton)]
public class ShowNotebooksSidebarWithSelectedViewCommand : ShowMediaSidebarWithSelectedViewCommand<Notebook, INotebooksTabViewModel, INotebooksSidebarViewModel>, IShowNotebooksSidebarWithSelectedViewCommand
{
    // The base expects a Func<MediaTreeSettings?, IMediaSidebarViewModel>, and this factory with
    // its narrower sidebar type is accepted because Func is covariant in its return type.
    public ShowNotebooksSidebarWithSelectedViewCommand(Func<MediaTreeSettings?, INotebooksSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Notebook in New Tab";
        DisplayNameMultiLine = $"Show Selected{Str.Nl}Notebook in New Tab";
    }
}

[ServiceRegistration(new[] { typeof(IShowDesignationsSidebarWithSelectedViewCommand) }, CreationPolicy.Singleton)]
public class ShowDesignationsSidebarWithSelectedViewCommand : ShowMediaSidebarWithSelectedViewCommand<DesignationScript, IDesignationsTabViewModel, IDesignationsSidebarViewModel>, IShowDesignationsSidebarWithSelectedViewCommand
{
    public ShowDesignationsSidebarWithSelectedViewCommand(Func<MediaTreeSettings?, IDesignationsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Designation in New Tab";
        DisplayNameMultiLine = $"Show Selected{Str.Nl}Designation in New Tab";
    }
}

[ServiceRegistration(new[] { typeof(IShowMediaScriptsSidebarWithSelectedViewCommand) }, CreationPolicy.Singleton)]
public class ShowMediaScriptsSidebarWithSelectedViewCommand : ShowMediaSidebarWithSelectedViewCommand<MediaScript, IMediaScriptsTabViewModel, IMediaScriptsSidebarViewModel>, IShowMediaScriptsSidebarWithSelectedViewCommand
{
    public ShowMediaScriptsSidebarWithSelectedViewCommand(Func<MediaTreeSettings?, IMediaScriptsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Media Script in New Tab";
        DisplayNameMultiLine = $"Show Selected{Str.Nl}Media Script in New Tab";
    }
}

[ServiceRegistration(new[] { typeof(IShowTimelineScriptsSidebarWithSelectedViewCommand) }, CreationPolicy.Singleton)]
public class ShowTimelineScriptsSidebarWithSelectedViewCommand : ShowMediaSidebarWithSelectedViewCommand<TimelineScript, ITimelineScriptsTabViewModel, ITimelineScriptsSidebarViewModel>, IShowTimelineScriptsSidebarWithSelectedViewCommand
{
    public ShowTimelineScriptsSidebarWithSelectedViewCommand(Func<MediaTreeSettings?, ITimelineScriptsSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
        DisplayName = "Show Selected Timelines in New Tab";
        DisplayNameMultiLine = $"Show Selected{Str.Nl}Timeline in New Tab";
    }
}

/// <summary>
/// TTab and TSidebar are used only to decide which last-focused tree may supply the selection.
/// </summary>
public class ShowMediaSidebarWithSelectedViewCommand<TRootRecord, TTab, TSidebar> : ShowMediaSidebarViewCommandBase<TRootRecord> where TRootRecord : class, IParentRecord where TTab : IMediaTabViewModel where TSidebar : IMediaSidebarViewModel
{
    public ShowMediaSidebarWithSelectedViewCommand(Func<MediaTreeSettings?, IMediaSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(sidebarFactory, commandContext)
    {
    }

    /// <summary>
    /// Returns whether the command may run, which is only when the parameter, whether passed in or
    /// built here, holds exactly one record. For example, a passed parameter with three records is
    /// kept and gives false. A focused tree with two selected items leaves the parameter unset,
    /// which also gives false.
    /// </summary>
    protected override bool TryPrepareParameter(ref IShowMediaSidebarViewCommandParameter? parameter)
    {
        // If the parameter isn't populated, then try populating it from what was last selected in the views,
        // but only records of the types that match what we're looking for...
        if (parameter?.Records is null || parameter.Records.Count == 0)
        {
            // Only a focused tree that is a TTab or a TSidebar qualifies, so a selection in a view
            // of another record kind is ignored.
            if (CommandContext.NavigationService.TryGetLastFocused<IMediaTreeViewModel>(out var treeVm, i => i is TTab or TSidebar))
            {
                var selRecs = treeVm.SelectedItems;

                if (selRecs.Count == 1)
                {
                    // ShowAllRecords is false, so the base reads this single record through
                    // GetRecords instead of reading all records from the case. The sidebar reuses
                    // the source tree's settings.
                    parameter = new ShowMediaSidebarViewCommandParameter
                    {
                        Records = selRecs,
                        ShowAllRecords = false,
                        Settings = treeVm.ViewModelContext.Settings
                    };
                }
            }
        }

        return parameter?.Records?.Count == 1;
    }
}
