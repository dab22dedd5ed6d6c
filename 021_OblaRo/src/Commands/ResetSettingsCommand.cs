using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
	/// <summary>
	/// Isolates the logic behind the <see cref="IResetSettingsCommand"/> type.
	/// </summary>
	/// <seealso cref="OblaRo.Commands.Command" />
	/// <seealso cref="OblaRo.Commands.IResetSettingsCommand" />
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IResetSettingsCommand))]
	public class ResetSettingsCommand : Command, IResetSettingsCommand
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ResetSettingsCommand"/> class.
		/// </summary>
		/// <param name="commandContext">The command context.</param>
		public ResetSettingsCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Reset Settings";
			// Reset can run without a valid license.
			ExecutionRequires.ValidLicense = false;
		}

		/// <summary>
		/// Executes the logic encapsulated by the <see cref="Command" />. Implementers
		/// are not required to handle cancellation. If a service pauses or cancels execution,
		/// the provided <paramref name="status" /> instance will be <see langword="null" />.
		/// </summary>
		/// <param name="status">The status.</param>
		/// <returns>
		/// A task.
		/// </returns>
		protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
		{
			var message = CommandContext.NavigationService.CreateMessageDialog();
			var content = "Are you sure you want to reset all settings?" + Str.Nl2 + "Once the settings have been reset they can't be restored.";
			// The note is added only when a case can be held. Remapped case folder paths are not
			// covered by the reset.
			if (CommandContext.Case.TryHold(out var ctx))
			{
				if (ctx.CasePaths.IsRemapped(CaseFolder.Audiovisuals) ||
					ctx.CasePaths.IsRemapped(CaseFolder.Documents) ||
					ctx.CasePaths.IsRemapped(CaseFolder.SynchedVideos))
					content += Str.Nl2 + "This will not reset the custom folder paths for the current case.";
			}

			message.Configure(content, "Reset Settings", "Reset All Settings", "Cancel");
			message.Icon = MessageBoxIcon.Warning;

			// Any result other than Yes leaves all settings unchanged.
			if (await message.ShowDialog() != DialogResult.Yes)
				return CommandResult.Cancelled;

			var pleaseWait = CommandContext.NavigationService.CreateMessageDialog();
			pleaseWait.Configure("Resetting settings to defaults...", "Reset All Settings");
			pleaseWait.Icon = MessageBoxIcon.Information;
			pleaseWait.ProgressBarVisible = true;
			pleaseWait.IsNoOptionVisible = false;
			pleaseWait.IsYesOptionVisible = false;
			pleaseWait.IsCancelOptionVisible = false;
			// This is not awaited, so the dialog stays open while defaults load. HandleFaulted
			// observes any fault of the task left running.
			pleaseWait.ShowDialog().HandleFaulted();

			// Defaults must be loaded before Save, or the old values would be persisted.
			await CommandContext.AppSettings.LoadDefaults();
			await CommandContext.AppSettings.Save();

			// The wait dialog is closed before the final message is shown.
			await pleaseWait.TryClose();
			await CommandContext.NavigationService.ShowMessageDialog("All settings have been reset.", "Reset All Settings");

			return CommandResult.Completed;
		}
	}
}
