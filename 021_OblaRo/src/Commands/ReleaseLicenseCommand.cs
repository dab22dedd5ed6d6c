/*
 * Deactivates the license on this device after the user confirms it in a warning dialog. The
 * command is a singleton registered under its interface, and it builds each dialog through the
 * navigation service. After confirmation it shows a progress dialog while the license service
 * deactivates. On success it closes that dialog and runs the exit command; on failure it closes it
 * and shows an error dialog instead.
 */
using System.Threading.Tasks;

using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IReleaseLicenseCommand)])]
public class ReleaseLicenseCommand : Command, IReleaseLicenseCommand
{
    private readonly ILicenseService _licenseService;

    public ReleaseLicenseCommand(
        ILicenseService licenseService,
        ICommandContext commandContext) : base(commandContext)
    {
        _licenseService = licenseService;

        DisplayName = "Deactivate License";
        // Cleared so the command can still run when the license is not valid.
        ExecutionRequires.ValidLicense = false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        var messageBoxViewModel = CommandContext.NavigationService.CreateMessageDialog();
        var message = "This will deactivate the license on this device. The application will close" +
        " and you will have to reactivate the next time you start OblaRo. This will not cancel your" +
        " subscription." + Str.Nl2 + "Do you want to deactivate the license?";
        messageBoxViewModel.Configure(message, "Deactivate License", "Deactivate License", "Cancel");
        messageBoxViewModel.Icon = MessageBoxIcon.Warning;
        var result = await messageBoxViewModel.ShowDialog();
        // Any result other than Yes cancels before the license service is contacted.
        if (result != DialogResult.Yes)
            return CommandResult.Cancelled;

        CommandContext.Messenger.Notify("Deactivating license on this device...");
        var pleaseWaitViewModel = CommandContext.NavigationService.CreateMessageDialog();
        message = "Please wait while the license is deactivated on this device.";
        message += Str.Nl2 + "OblaRo will automatically close once the license" +
            " has been deactivated.";
        pleaseWaitViewModel.Configure(message, "Deactivate License");

        pleaseWaitViewModel.Icon = MessageBoxIcon.Progress;
        pleaseWaitViewModel.ProgressBarVisible = true;

        await pleaseWaitViewModel.ShowUntilCompleted(async () => {
            var task1 = _licenseService.Deactivate();
            // Waiting on deactivation together with a one-second delay keeps the progress dialog
            // up for at least a second, even if deactivation returns immediately.
            var task2 = Task.Delay(1000);
            Task.WaitAll(task1, task2);
            // A failed deactivation reports Unknown; any other state counts as success and closes
            // the program.
            if (_licenseService.Status.State != LicenseState.Unknown)
            {
                await pleaseWaitViewModel.TryClose();
                await CommandContext.CommandManager.Commands.Exit.Execute();
            }
            else
            {
                await pleaseWaitViewModel.TryClose();
                var model = CommandContext.NavigationService.CreateMessageDialog();
                model.Title = "Deactivate License";
                model.Message = "OblaRo was unable to deactivate your license.";
                // One specific diagnostic code adds a connection hint to the error message.
                if (_licenseService.Status.DiagnosticCode == "9101")
                    model.Message += Str.Nl2 + "Please check your Internet connection.";
                model.Icon = MessageBoxIcon.Error;
                await model.ShowDialog();
            }
        });

        // Reached after either outcome of deactivation, so only declining the confirmation yields
        // Cancelled.
        return CommandResult.Completed;
    }
}
