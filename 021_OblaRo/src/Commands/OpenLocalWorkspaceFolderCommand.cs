/*
 * Shows the user workspace folder by handing its path to the OpenInFilesystem command.
 */
namespace OblaRo.Commands;

/// <summary>
/// Opens the local workspace folder in the file manager.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOpenLocalWorkspaceFolderCommand))]
public class OpenLocalWorkspaceFolderCommand : Command<object>, IOpenLocalWorkspaceFolderCommand
{
    public OpenLocalWorkspaceFolderCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Open Workspace Folder";

        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(object? param, IExecutionStatus status)
    {
        var cloudPath = CommandContext.FileManager.Paths.UserWorkspaceFolder;
        // OpenInFilesystem accepts a string path without checking that it exists, so the folder is
        // made here before it is shown.
        CommandContext.FileManager.EnsureFolder(cloudPath);
        await CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(cloudPath);

        return CommandResult.Completed;
    }
}
