/*
 * Opens the Manage Stamps dialog from a new view model obtained through the injected factory and
 * reports the dialog's outcome as a command result; unlike the import and new-text commands, it
 * leaves StartWith unset.
 */
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Annotations;

/// <summary>
/// Command to open the Manage Stamps dialog.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IManageStampsCommand) })]
public class ManageStampsCommand : Command, IManageStampsCommand
{
    private readonly Func<IManageStampsDialogViewModel> _dialogFactory;

    /// <summary>
    /// Initializes a new instance of the ManageStampsCommand class.
    /// </summary>
    public ManageStampsCommand(
        Func<IManageStampsDialogViewModel> dialogFactory,
        ICommandContext commandContext)
        : base(commandContext)
    {
        _dialogFactory = dialogFactory;
        DisplayName = "Manage Symbols...";
        Category = CommandCategory.Annotation;
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(Threading.IExecutionStatus status)
    {
        // The singleton command asks the factory on every execution instead of keeping one dialog.
        var dialog = _dialogFactory();
        var result = await dialog.ShowDialog();
        // Only DialogResult.Yes maps to Completed; any other value maps to Cancelled.
        return result == DialogResult.Yes ? CommandResult.Completed : CommandResult.Cancelled;
    }
}
