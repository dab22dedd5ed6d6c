using OblaRo.Properties;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.IO;
using System.Threading.Tasks;

namespace OblaRo.Commands;

/// <summary>
/// This command saves the workspace as both the user workspace and the recent workspace.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ISaveUserWorkspaceCommand))]
public class SaveUserWorkspaceCommand : Command, ISaveUserWorkspaceCommand
{
    private readonly Func<ITextPromptDialogViewModel> _promptModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="SaveUserWorkspaceCommand"/> class.
    /// </summary>
    /// <param name="promptModel"></param>
    /// <param name="commandContext"></param>
    public SaveUserWorkspaceCommand(Func<ITextPromptDialogViewModel> promptModel, ICommandContext commandContext) : base(commandContext)
    {
        _promptModel = promptModel;

        // Configure this command.
        DisplayName = Resources.Workspace_SaveWorkspace;
        ExecutionRequires.ValidLicense = false;
        // No minimum wait is required between executions, so the user workspace can be saved again
        // immediately.
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        var saveWorkspacePath = CommandContext.FileManager.Paths.UserWorkspace;
        // Create the folder first so the save does not fail when the user workspace folder does
        // not exist yet.
        CommandContext.FileManager.EnsureFolder(Path.GetDirectoryName(saveWorkspacePath));

        // A non-blank path is passed, so the save command does not show its name prompt.
        await CommandContext.CommandManager.Commands.SaveWorkspace.Execute(saveWorkspacePath);

        // Bind the new, opened workspace to Recent.
        CommandContext.AppSettings.UserInterface.ActiveWorkspace = new(saveWorkspacePath, Resources.Workspace_Recent);

        return CommandResult.Completed;
    }
}
