/*
 * Opens a media sidebar for records of one root type: it picks the records, creates the sidebar
 * through the injected factory, docks it in the center and then loads the records into it. When
 * all records are wanted and none were passed in, the records are read from the open case using
 * the root source's default filter. Otherwise the inherited GetRecords picks them.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.MediaTrees;
using System.Threading.Tasks;
using OblaRo.Settings;

namespace OblaRo.Commands;

public class ShowMediaSidebarViewCommandBase<TRootRecord> : Command<IShowMediaSidebarViewCommandParameter> where TRootRecord : class, IParentRecord
{
    private readonly Func<MediaTreeSettings?, IMediaSidebarViewModel> _sidebarFactory;

    public ShowMediaSidebarViewCommandBase(Func<MediaTreeSettings?, IMediaSidebarViewModel> sidebarFactory, ICommandContext commandContext) : base(commandContext)
    {
        _sidebarFactory = sidebarFactory;

        DisplayName = "Show Sidebar";
    }

    protected override bool CanExecuteOverride(IShowMediaSidebarViewCommandParameter? param)
    {
        // A missing parameter counts as show-all, so the command can run. A parameter with
        // ShowAllRecords false and null or empty Records cannot, because Records?.Count > 0 is
        // false when Records is null.
        return param is null || param.ShowAllRecords || (param.Records?.Count > 0);
    }

    protected override async Task<CommandResult> ExecuteOverride(IShowMediaSidebarViewCommandParameter? parameter, IExecutionStatus status)
    {
        var records = await GetRecordsOverride(parameter, false, false);
        var settings = parameter?.Settings;
        var sidebar = _sidebarFactory(settings);
        var showAll = parameter?.ShowAllRecords ?? true;

        // Auto-loading is turned off so that the records come only from the explicit Reload after
        // Show.
        sidebar.AutoLoad = false;

        await CommandContext.NavigationService.Show(sidebar, DockPosition.Center);
        await sidebar.Reload(records, showAll);
        
        CommandContext.Messenger.Notify($"Opened {sidebar.DisplayName}.");

        return CommandResult.Completed;
    }

    protected async Task<IReadOnlyArray<ICaseRecord>> GetRecordsOverride(object? parameter, bool getAttachmentsIfPossible, bool fallbackToMediaBarSelection)
    {
        var p = parameter as IShowMediaSidebarViewCommandParameter;

        if ((p?.ShowAllRecords ?? true) && (p?.Records is null || p.Records.Count == 0))
        {
            // All records are to be shown and none were provided, so read them from the database using the default filter.
            if (CommandContext.Case.TryHold(out var caseContext))
            {
                using (caseContext)
                {
                    var source = caseContext.Repository.GetSource<TRootRecord>();
                    return await caseContext.Repository.Read(r => r.Select<TRootRecord>(new RecordRange(source.GetDefaultFilter()!)));
                }
            }

            return ReadOnlyArray<ICaseRecord>.Empty;
        }

        // Reached when specific records were given or when ShowAllRecords is false; only this path
        // uses the two flags.
        return GetRecords<TRootRecord>(parameter, getAttachmentsIfPossible, fallbackToMediaBarSelection);
    }
}
