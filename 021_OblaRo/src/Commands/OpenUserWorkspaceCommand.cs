using OblaRo.Properties;

namespace OblaRo.Commands;

/// <summary>
/// Opens the current user's configured workspace: the workspace file named by their
/// settings - looked for in the user's cloud workspace folder, then the app workspace
/// folder - falling back to the default presentation.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOpenUserWorkspaceCommand))]
public class OpenUserWorkspaceCommand : Command, IOpenUserWorkspaceCommand
{
    public OpenUserWorkspaceCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Resources.Workspace_ShowWorkspace;

        ExecutionRequires.ValidLicense = false;
        // A zero interval allows the command to run again immediately.
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
        IsLongRunning = true;
        IncludeInSearch = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // With no active workspace, the name is empty. Path.Combine(folder, "") yields the folder
        // itself, IsFile is false, and the default preset is used.
        var workspaceFileName = CommandContext.AppSettings.UserInterface.ActiveWorkspace?.Path;

        var cloudFile = Path.Combine(CommandContext.FileManager.Paths.UserWorkspaceFolder, workspaceFileName ?? string.Empty);

        // Same lookup order as OpenWorkspace: a file in the user folder wins over a file of the
        // same name in the app folder.
        if (!CommandContext.FileManager.IsFile(cloudFile))
        {
            var standardFile = Path.Combine(CommandContext.FileManager.Paths.AppWorkspaceFolder, workspaceFileName ?? string.Empty);
            if (!CommandContext.FileManager.IsFile(standardFile))
            {
                // The configured workspace can't be found in either folder.
                // Fall back to the default presentation preset so the app still comes up.
                Log.Info(
                    $"No workspace file for '{workspaceFileName}' in the user or app workspace folders; " +
                    "using the default preset.");
                // This overwrites the saved setting, so later starts go straight to the preset.
                CommandContext.AppSettings.UserInterface.ActiveWorkspace =
                    new Workspace(Resources.Workspace_Filename_AnnotatePresent);
            }
        }

        var userWorkspace = CommandContext.AppSettings.UserInterface.ActiveWorkspace;
        if (userWorkspace is not null)
        {
            Log.Info($"User workspace: '{userWorkspace.Name}' ({userWorkspace.Path}).");

            var result = await CommandContext.CommandManager.Commands.OpenWorkspace.Execute(userWorkspace);
            // Only a result that carries an exception triggers the retry. A Cancelled result, such
            // as a not-found warning, does not. The retry's result is ignored and the command
            // always reports Completed.
            if (result.HasException)
            {
                // The named workspace exists but failed to load.
                // Fall back to the default presentation so the user isn't left with blank panes.
                Log.Warning("The user workspace failed to load; falling back to the default preset.");
                userWorkspace = new Workspace(Resources.Workspace_Filename_AnnotatePresent);
                CommandContext.AppSettings.UserInterface.ActiveWorkspace = userWorkspace;
                await CommandContext.CommandManager.Commands.OpenWorkspace.Execute(userWorkspace);
            }
        }

        return CommandResult.Completed;
    }
}
