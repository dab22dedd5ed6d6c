/*
 * Opens the contact channel. It prefers the help system's ContactWeb topic and falls back to
 * opening the contact URL resource in the browser.
 */
namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IContactOblaRoCommand))]
public class ContactOblaRoCommand : Command, IContactOblaRoCommand
{
	public ContactOblaRoCommand(ICommandContext commandContext)
		: base(commandContext)
	{
		DisplayName = Properties.Resources.About_ContactOblaRo;

		// The command can run without a valid license.
		ExecutionRequires.ValidLicense = false;
	}

	protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
	{
		var showHelp = CommandContext.CommandManager.Commands.ShowHelpTopic;
		// The fallback is used only when the help command reports it cannot show this topic.
		if (showHelp.CanExecute(HelpTopic.ContactWeb))
		{
			return await showHelp.Execute(HelpTopic.ContactWeb);
		}

		return await CommandContext.CommandManager.Commands.OpenInBrowser.Execute(Properties.Resources.About_ContactUrl);
	}
}
