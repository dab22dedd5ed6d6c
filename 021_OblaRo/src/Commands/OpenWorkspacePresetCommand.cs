/*
 * Maps a workspace preset kind to its file name in the app workspace folder and opens it through
 * OpenWorkspace, returning that command's result unchanged.
 */
using OblaRo.Properties;

namespace OblaRo.Commands;

/// <summary>
/// Opens and applies a specific <see cref="WorkspacePresetKind"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOpenWorkspacePresetCommand))]
public class OpenWorkspacePresetCommand : Command<IBoxed<WorkspacePresetKind>>, IOpenWorkspacePresetCommand
{
    public OpenWorkspacePresetCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = Resources.Workspace_ShowWorkspace;

        ExecutionRequires.ValidLicense = false;
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(
        IBoxed<WorkspacePresetKind> preset, IExecutionStatus status)
    {
        // A null box or None means no preset was chosen, so nothing is opened.
        if (preset is null || preset.Value == WorkspacePresetKind.None)
        {
            return CommandResult.Cancelled;
        }

        // Kinds without a mapping throw instead of opening some other file.
        var workspaceFileName = preset.Value switch
        {
            WorkspacePresetKind.AddMedia => Resources.Workspace_Filename_AddMedia,
            WorkspacePresetKind.Annotate => Resources.Workspace_Filename_AnnotatePresent,
            WorkspacePresetKind.BuildNotebooks => Resources.Workspace_Filename_BuildNotebooks,
            WorkspacePresetKind.CreateDesignations => Resources.Workspace_Filename_CreateEditDesignations,
            WorkspacePresetKind.LinkMedia => Resources.Workspace_Filename_LinkDocsToVideo,
            WorkspacePresetKind.PresentDesignations => Resources.Workspace_Filename_PresentDesignations,
            _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, null)
        };

        // If the app workspace folder is rooted, this path is too; when OpenWorkspace combines it
        // with the user workspace folder, Path.Combine returns the rooted second path unchanged,
        // so this file is what gets loaded.
        var presetPath = Path.Combine(CommandContext.FileManager.Paths.AppWorkspaceFolder, workspaceFileName);

        // The preset kind's name becomes the workspace name shown in status messages and logs.
        var workspace = new Workspace(presetPath, preset.Value.ToString(), WorkspacePresetKind.None);
        var result = await CommandContext.CommandManager.Commands.OpenWorkspace.Execute(workspace);

        return result;
    }
}
