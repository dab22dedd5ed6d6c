using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Annotations;

/// <summary>
/// Command to create a new text stamp via the Manage Stamps dialog.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(INewTextStampCommand) })]
public class NewTextStampCommand : Command, INewTextStampCommand
{
    private readonly Func<IManageStampsDialogViewModel> _dialogFactory;

    /// <summary>
    /// Initializes a new instance of the NewTextStampCommand class.
    /// </summary>
    public NewTextStampCommand(
        Func<IManageStampsDialogViewModel> dialogFactory,
        ICommandContext commandContext)
        : base(commandContext)
    {
        _dialogFactory = dialogFactory;
        DisplayName = "New Text Stamp...";
        Category = CommandCategory.Annotation;
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(Threading.IExecutionStatus status)
    {
        var dialog = _dialogFactory();
        // Set before ShowDialog so the dialog opens straight at adding a text stamp.
        dialog.StartWith = ManageStampsStart.AddTextStamp;
        var result = await dialog.ShowDialog();
        // Only a Yes answer counts as completed; every other dialog answer reports cancelled.
        return result == DialogResult.Yes ? CommandResult.Completed : CommandResult.Cancelled;
    }
}
