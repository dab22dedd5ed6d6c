/*
 * Loads a workspace layout file and applies it through the navigation service's workspace loader.
 * A workspace with no path prompts the user with an open-file dialog in the app workspace folder;
 * a workspace with a path is looked up in the user workspace folder and then in the app one.
 * Failures other than cancellation are reported with a warning dialog and returned as a cancelled
 * or handled-exception result instead of being thrown. After a successful load outside startup,
 * SaveUserWorkspace is run.
 */
using OblaRo.Properties;
using OblaRo.IO;

namespace OblaRo.Commands;

/// <summary>
/// Opens and applies a <see cref="Workspace"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOpenWorkspaceCommand))]
public class OpenWorkspaceCommand : Command<Workspace>, IOpenWorkspaceCommand
{
    public OpenWorkspaceCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Resources.Workspace_ShowWorkspace;

        ExecutionRequires.ValidLicense = false;
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;

        // Starting a new execution cancels one still running, so only the most recently requested
        // workspace is applied.
        CancelsPriorExecution = true;
        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(
        Workspace workspace, IExecutionStatus status)
    {
        var filePath = workspace?.Path;

        if (string.IsNullOrWhiteSpace(filePath))
        {
            // Load a workspace file from the app folder.
            var filter = new FileFilter(
                Resources.Workspace_OblaRoWorkspace,
                new[] { Constants.FileExtensionWorkspace });

            var directory = CommandContext.FileManager.Paths.AppWorkspaceFolder;

            var result = await CommandContext.NavigationService.ShowOpenFileDialog(
                filter: filter,
                folderPath: directory,
                title: Resources.Workspace_LoadWorkspace);

            if (result.Result is false) return CommandResult.Cancelled;
            // Only the first selected file is used.
            filePath = result.Paths[0];
        }
        else
        {
            // Resolve the path in the user workspace folder first, then in the app workspace folder.
            var presetPath = Path.Combine(CommandContext.FileManager.Paths.UserWorkspaceFolder, filePath);

            if (!CommandContext.FileManager.IsFile(presetPath))
            {
                presetPath = Path.Combine(CommandContext.FileManager.Paths.AppWorkspaceFolder, filePath);
            }

            // If the file is in neither folder, the app-folder candidate is kept and the existence
            // check below reports it as not found.
            filePath = presetPath;
        }

        try
        {
            if (!CommandContext.FileManager.IsFile(filePath))
            {
                Log.Warning($"Workspace '{workspace?.Name ?? workspace?.Path}' was not found at '{filePath}'.");
                await CommandContext.NavigationService.ShowWarningDialog(
                    Resources.Workspace_LoadWorkspace_ErrorNotFound.Format(filePath));
                return CommandResult.Cancelled;
            }

            // Without a workspace name the file name is used, so a file Review.ws is shown as
            // Review.
            var name = workspace?.Name ?? Path.GetFileNameWithoutExtension(filePath);
            status.Message = Resources.Notification_LoadingWorkspace.Format(name);
            Log.Info($"Opening workspace '{name}' from '{filePath}'.");

            if (filePath is null || !await CommandContext.NavigationService.Workspaces
                .TryLoadWorkspace(filePath, status.CancellationToken))
            {
                // The false result is turned into a handled-exception result so that callers
                // checking HasException can fall back.
                Log.Warning($"Workspace '{name}' failed to load from '{filePath}'.");
                // No exception means failure
                return CommandResult.FromHandledException(
                    new InvalidOperationException($"The workspace '{filePath}' could not be loaded."));
            }

            // Don't save workspace on startup
            if (!CommandContext.IsAppStartingUp)
            {
                // Waits 100 ms, still honoring cancellation, before saving the layout as the
                // user's workspace.
                await Task.Delay(100, status.CancellationToken);
                await CommandContext.CommandManager.Commands.SaveUserWorkspace.Execute();
            }

            Log.Info($"Opened workspace '{name}'.");
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation is not caught by the general handler below and shown as an
            // error.
            throw;
        }
        catch (FileNotFoundException)
        {
            await CommandContext.NavigationService.ShowWarningDialog(
                Resources.Workspace_LoadWorkspace_ErrorNotFound.Format(filePath));
            return CommandResult.Cancelled;
        }
        catch (Exception e)
        {
            await CommandContext.NavigationService.ShowWarningDialog(
                Resources.Workspace_LoadWorkspace_ErrorUnknown);
            Log.Handle(e);
            return CommandResult.FromHandledException(e);
        }

        return CommandResult.Completed;
    }
}
