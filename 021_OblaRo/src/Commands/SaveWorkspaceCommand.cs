using OblaRo.Messaging;
using OblaRo.Properties;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

#nullable enable

namespace OblaRo.Commands;

/// <summary>
/// This command saves the current workspace to the specified path, prompting the user if none is specified.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ISaveWorkspaceCommand))]
public class SaveWorkspaceCommand : Command<string>, ISaveWorkspaceCommand
{
    private readonly Func<ITextPromptDialogViewModel> _promptModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="SaveWorkspaceCommand"/> class.
    /// </summary>
    /// <param name="promptModel"></param>
    /// <param name="commandContext"></param>
    public SaveWorkspaceCommand(Func<ITextPromptDialogViewModel> promptModel, ICommandContext commandContext) : base(commandContext)
    {
        _promptModel = promptModel;

        // Configure this command.
        DisplayName = Resources.Workspace_SaveWorkspace;
        // Saving a workspace does not require a valid license.
        ExecutionRequires.ValidLicense = false;
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(string path, IExecutionStatus status)
    {
        string ocws;

        // if path is null or empty, prompt user for a new file.
        if (string.IsNullOrWhiteSpace(path))
        {
            var vm = _promptModel();
            vm.Prompt = "Workspace Name:";
            vm.DisplayName = "Save Workspace";

            if (await vm.ShowDialog() != DialogResult.Yes)
                return CommandResult.Cancelled;

            // The typed name is URL-encoded so it forms a single file name, for example "My
            // Case/A" becomes "My+Case%2fA.ocws".
            ocws = HttpUtility.UrlEncode(vm.Value) + ".ocws";
            var baseFolder = CommandContext.FileManager.Paths.UserWorkspaceFolder;
            path = Path.Combine(baseFolder, ocws);
        }

        // This also runs for caller-supplied paths, whose folder may not exist yet.
        CommandContext.FileManager.EnsureFolder(Path.GetDirectoryName(path));

        // A failed save returns Cancelled, not an exception, and the custom workspace list is then
        // not refreshed.
        if(!await CommandContext.NavigationService.Workspaces.TrySaveWorkspace(path, CancellationToken.None))
        {
            Log.Info("Unable to save workspace.");
            return CommandResult.Cancelled;
        }

        // Simply try-and-hope.
        await CommandContext.NavigationService.Workspaces.RefreshCustomWorkspaces();

        Log.Info("Saved workspace to '" + path + "'");

        // The user sees only the file name, while the full path goes to the log.
        var workspaceName = Path.GetFileName(path);
        CommandContext.Messenger.Notify("Saved workspace to '" + workspaceName + "'");

        return CommandResult.Completed;
    }
}
