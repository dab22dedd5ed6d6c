/*
 * Empties the application's recent-case list once the user confirms, then saves the settings.
 */
namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IClearRecentCasesCommand))]
public class ClearRecentCasesCommand : Command, IClearRecentCasesCommand
{
    public ClearRecentCasesCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Clear Recent Cases";
    }

    protected override bool CanExecuteOverride()
    {
        // Disabled while the list is empty.
        return CommandContext.AppSettings.General.RecentCasePaths.Count > 0;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        var conf = CommandContext.NavigationService.CreateMessageDialog();
        conf.Configure($"Are you sure you want to clear the list of recent cases?", "Clear Recent Cases", "Clear Recent Cases", "Cancel");
        conf.Icon = MessageBoxIcon.Warning;
        conf.ButtonOrder = MessageBoxButtonOrder.YesNo;

        // Only the Yes button, labelled "Clear Recent Cases", proceeds; any other result leaves
        // the list untouched and saves nothing.
        if (await conf.ShowDialog() != DialogResult.Yes)
        {
            return CommandResult.Cancelled;
        }

        CommandContext.AppSettings.General.RecentCasePaths.Clear();
        await CommandContext.AppSettings.Save();

        return CommandResult.Completed;
    }
}
