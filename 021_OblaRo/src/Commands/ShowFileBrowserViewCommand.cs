using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands;

/// <summary>
/// This command executes <see cref="IFileBrowserViewModel"/> and shows it as a tab in the UI.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowFileBrowserViewCommand))]
public class ShowFileBrowserViewCommand : ShowDockableViewCommandBase<string, IFileBrowserViewModel>, IShowFileBrowserViewCommand
{
    private readonly Func<IFileBrowserViewModel> _fileBrowserModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="ShowFileBrowserViewCommand"/> class.
    /// </summary>
    /// <param name="fileBrowserModel"></param>
    /// <param name="commandContext"></param>
    public ShowFileBrowserViewCommand(
        Func<IFileBrowserViewModel> fileBrowserModel,
        ICommandContext commandContext) : base(fileBrowserModel, commandContext)
    {
        _fileBrowserModel = fileBrowserModel;
        DisplayName = "Show File Browser";
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(string path, IExecutionStatus status)
    {
        // A path that is neither an existing file nor an existing folder falls back to the base
        // command, which opens a plain browser.
        if (!IsValidPath(path))
            return await base.ExecuteOverride(path, status);

        var vm = _fileBrowserModel();

        // The tab is shown before the tree is expanded, and the show task is not awaited.
        CommandContext.NavigationService.Show(vm, DockPosition.Middle).HandleFaulted();

        // if path exists on disk, expand it to the address.
        var selectNode = await vm.TreeRoot.ExpandPath(path);

        // Mark this file as selected.
        vm.TreeItems.SetSelection(selectNode.AsReadOnlyArrayOfWhereNotNull());

        return CommandResult.Completed;
    }

    private bool IsValidPath(string path)
    {
        return CommandContext.FileManager.IsFile(path) || CommandContext.FileManager.IsFolder(path);
    }
}
