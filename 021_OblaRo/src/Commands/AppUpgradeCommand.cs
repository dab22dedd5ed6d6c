/*
 * Checks for application updates on the configured release track, lets the user pick one in a
 * dialog and, once the user accepts, downloads and starts it, then shuts the application down. The
 * check returns early, with optional message boxes, when nothing is found, when no unsuppressed
 * upgrade exists, or when the check throws. The dialog's result decides between cancelling,
 * skipping with optional version suppression, and updating. Download failures loop through a retry
 * prompt until the update begins or the user declines.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/// <summary>
/// When true, the user is told about "no updates" and about check failures, and the dialog still
/// opens when only non-upgrades or suppressed updates are found.
/// </summary>
public class CheckForUpdatesCommandParameter
{
    public bool NotifyIfNoUpdates { get; set; }
}

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICheckForUpdatesCommand))]
public class CheckForUpdatesCommand : Command<CheckForUpdatesCommandParameter>, ICheckForUpdatesCommand
{
    private readonly Lazy<IOblaRoContext> _oblaRoContext;
    private readonly Func<IAppUpdateViewModel> _updateModelFactory;

    public CheckForUpdatesCommand(IUpdatesService updatesService, ICommandContext commandContext, Func<IAppUpdateViewModel> updateModelFactory, Lazy<IOblaRoContext> oblaRoContext)
        : base(commandContext)
    {
        _oblaRoContext = oblaRoContext;
        _updateModelFactory = updateModelFactory;

        UpdatesService = updatesService;

        DisplayName = "Check for Updates";

        // Update checks stay available without a valid license.
        ExecutionRequires.ValidLicense = false;

        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(CheckForUpdatesCommandParameter? param, IExecutionStatus status)
    {
        var appUpdates = ReadOnlyArray<AppUpdate>.Empty;

        var releaseTrack = CommandContext.AppSettings.Updater.ReleaseTrack;

        try
        {
            // A configured track in this list is matched case-insensitively and replaced by the
            // default. The default is also written back to the settings object, so later checks
            // use it too.
            if (DisallowedReleaseTracks.Contains(releaseTrack, StringComparer.OrdinalIgnoreCase))
            {
                releaseTrack = Constants.ReleaseTrackDefault;
                CommandContext.AppSettings.Updater.ReleaseTrack = releaseTrack;
            }

            appUpdates = await UpdatesService.CheckForUpdates(releaseTrack);

            if (appUpdates.Count == 0)
            {
                if (param?.NotifyIfNoUpdates ?? false)
                {
                    var conf = MessageBox.Info("No updates are available at this time.", "Check for Updates");
                    CommandContext.NavigationService.ShowMessageDialog(conf).HandleFaulted(LogAspect.UserInterface);
                }

                return CommandResult.Completed;
            }
            else if (!appUpdates.Any(static u => u.IsUpgrade && !u.IsSuppressed) && param?.NotifyIfNoUpdates != true)
            {
                // Updates exist, but none is an unsuppressed upgrade and the caller did not ask to
                // be notified, so the run ends without showing the dialog.
                return CommandResult.Completed;
            }
        }
        catch (Exception ex)
        {
            // For a DownloadException the inner exception's message is logged when there is one;
            // any other exception is logged as is. Every check failure ends the run as Completed,
            // not as an error.
            var inner = ex is DownloadException ? ex.InnerException ?? ex : ex;

            Log.Info($"An error occurred while checking for updates: {inner.Message}", LogAspect.Updates);

            if (param?.NotifyIfNoUpdates ?? false)
            {
                var conf = MessageBox.Info($"Unable to check for updates at this time. Please try again later.{Str.Nl2}See the log file for details.", "Check for Updates");
                CommandContext.NavigationService.ShowMessageDialog(conf).HandleFaulted(LogAspect.UserInterface);
            }

            return CommandResult.Completed;
        }

        var vm = _updateModelFactory();
        vm.AppUpdates = appUpdates;
        // appUpdates is non-empty here, so the first entry is preselected.
        vm.SelectedAppUpdate = appUpdates.FirstOrDefault();

        var result = await vm.ShowDialog();
        var update = vm.SelectedAppUpdate;

        // Closing with Cancel, or leaving nothing selected, cancels without touching settings.
        if (result is DialogResult.Cancel || update is null)
        {
            CommandContext.Messenger.Notify("Cancelled update.");
            return CommandResult.Cancelled;
        }
        else if (result == DialogResult.No)
        {
            // When suppression is ticked, records the version once; a null version is not recorded.
            var ver = update.Version;
            if (vm.SuppressSelectedAppUpdate && ver is not null && !CommandContext.AppSettings.Updater.SuppressedUpdateVersions.Contains(ver))
            {
                CommandContext.AppSettings.Updater.SuppressedUpdateVersions.Add(ver);
            }

            CommandContext.Messenger.Notify("Skipped update.");
            return CommandResult.Cancelled;
        }

        // Retries until BeginUpdate returns. Only a DownloadException leads to the retry prompt;
        // other exceptions leave the loop and propagate. Progress is reset so that a retried
        // attempt starts from an empty message and zero percent.
        while (true)
        {
            try
            {
                await UpdatesService.BeginUpdate(update, false, status);
                break;
            }
            catch (DownloadException dex)
            {
                Log.Warning("The update could not be downloaded.", LogAspect.Updates, dex.ToString());
                status.Message = string.Empty;
                status.PercentComplete = 0;

                if (!await ConfirmRetryDownload())
                {
                    CommandContext.Messenger.Notify("Cancelled update.");
                    return CommandResult.Cancelled;
                }
            }
        }

        // Reached only after BeginUpdate returned without a DownloadException.
        await _oblaRoContext.Value.Shutdown(false);

        return CommandResult.Completed;
    }

    private async Task<bool> ConfirmRetryDownload()
    {
        // Only Yes, the Retry button, returns true, so closing or cancelling the warning stops
        // retrying.
        var conf = MessageBox.Warning($"The update could not be downloaded.{Str.Nl2}Check your internet connection, then click Retry to try again.", "Update Error", "Retry");
        conf.IsCancelOptionVisible = true;
        conf.ButtonOrder = MessageBoxButtonOrder.YesNo;

        var result = await CommandContext.NavigationService.ShowMessageDialog(conf);

        return result == DialogResult.Yes;
    }

    private IUpdatesService UpdatesService { get; }

    private readonly static string[] DisallowedReleaseTracks =
    [
        "oblaro-dev",
        "prosync-beta"
    ];
}
