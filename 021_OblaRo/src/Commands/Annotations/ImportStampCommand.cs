using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Annotations;

/// <summary>
/// Command to import a new stamp from file via the Manage Stamps dialog.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IImportStampCommand) })]
public class ImportStampCommand : Command, IImportStampCommand
{
    // The command is a singleton, so it keeps a factory and asks for a fresh dialog view model on
    // each run instead of reusing one.
    private readonly Func<IManageStampsDialogViewModel> _dialogFactory;

    /// <summary>
    /// Initializes a new instance of the ImportStampCommand class.
    /// </summary>
    public ImportStampCommand(
        Func<IManageStampsDialogViewModel> dialogFactory,
        ICommandContext commandContext)
        : base(commandContext)
    {
        _dialogFactory = dialogFactory;
        DisplayName = "Import Stamp...";
        Category = CommandCategory.Annotation;
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(Threading.IExecutionStatus status)
    {
        var dialog = _dialogFactory();
        // Set before ShowDialog so the dialog opens straight at importing an SVG file.
        dialog.StartWith = ManageStampsStart.ImportSvgFile;
        var result = await dialog.ShowDialog();
        // Only a Yes answer counts as completed; any other answer reports cancelled.
        return result == DialogResult.Yes ? CommandResult.Completed : CommandResult.Cancelled;
    }
}
