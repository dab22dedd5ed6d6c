using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands;

/// <summary>
/// This command shows the designation wizard, which prompts the user to create designation scripts. It can be triggered
/// in many ways, which is described by the command parameter.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowDesignationsWizardViewCommand))]
public class ShowDesignationsWizardViewCommand : RecordCommandBase<IShowDesignationWizardViewCommandParameter>, IShowDesignationsWizardViewCommand
{
    private readonly Func<ICaseContext, IDesignationsWizardViewModel> _wizardFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ShowDesignationsWizardViewCommand"/> class.
    /// </summary>
    /// <param name="wizardFactory"></param>
    /// <param name="commandContext"></param>
    public ShowDesignationsWizardViewCommand(Func<ICaseContext, IDesignationsWizardViewModel> wizardFactory, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Designation Wizard";
        _wizardFactory = wizardFactory;
    }

    /// <inheritdoc />
    protected override bool CanExecuteOverride(IShowDesignationWizardViewCommandParameter parameter, ICaseContext caseContext)
    {
        // Any mode other than RecordParameter, including a null parameter, can always run.
        // RecordParameter needs at least one designation script among its records.
        if ((parameter?.InputMode != DesignationWizardInput.RecordParameter))
            return true;

        return GetRecords<DesignationScript>(parameter).Any();
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(IShowDesignationWizardViewCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        var wizard = _wizardFactory(caseContext);

        // Do not await this task.
        var showTask = wizard.ShowDialog();

        if (parameter?.InputMode is DesignationWizardInput.RecordParameter)
        {
            var scripts = GetRecords<DesignationScript>(parameter);
            if (scripts.Any())
            {
                // Instructions are suppressed only when the records supply at least one script.
                wizard.SuppressInstructions = true;

                // The UI thread runs weird if we don't wait until the wizard has shown.
                await Task.Delay(1000);

                // Scripts are added only after the dialog has been started and the delay has
                // passed.
                Log.Info($"Adding {scripts.Count} records to designation wizard.");
                await wizard.AddScripts(scripts);
            }
        }

        // Any result other than Yes is reported as Cancelled.
        if (await showTask != DialogResult.Yes)
        {
            Log.Info("Designation wizard was cancelled.");
            return CommandResult.Cancelled;
        }
        else
        {
            Log.Info("Designation wizard was saved and closed.");
        }

        return CommandResult.Completed;
    }
}
