using OblaRo.Devices;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Preferences;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
	/// <summary>
	/// Isolates the logic behind the <see cref="IRenameDisplayCommand"/> type.
	/// </summary>
	/// <seealso cref="OblaRo.Commands.Command{OblaRo.Devices.IDisplay}" />
	/// <seealso cref="OblaRo.Commands.IRenameDisplayCommand" />
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRenameDisplayCommand))]
	public class RenameDisplayCommand : Command<IDisplay>, IRenameDisplayCommand
	{
		private readonly Func<IEditDisplayViewModel> _editDisplayModelFactory;

		/// <summary>
		/// Initializes a new instance of the <see cref="RenameDisplayCommand"/> class.
		/// </summary>
		/// <param name="editDisplayModelFactory">The edit display model factory.</param>
		/// <param name="commandContext">The command context.</param>
		public RenameDisplayCommand(Func<IEditDisplayViewModel> editDisplayModelFactory, ICommandContext commandContext) : base(commandContext)
		{
			_editDisplayModelFactory = editDisplayModelFactory;
			DisplayName = "Rename Display";
		}

		/// <summary>
		/// Executes the logic encapsulated by the <see cref="Command" />. Implementers
		/// are not required to handle cancellation. If a service pauses or cancels execution,
		/// the provided <paramref name="status" /> instance will be <see langword="null" />.
		/// </summary>
		/// <param name="display">The display.</param>
		/// <param name="status">The status.</param>
		/// <returns>
		/// A task.
		/// </returns>
		protected override async Task<CommandResult> ExecuteOverride(IDisplay display, IExecutionStatus status)
		{
			// A null display ends as Cancelled and opens no dialog.
			if (display == null)
				return CommandResult.Cancelled;

			// A fresh view model is built on every run because this command is a singleton.
			var vm = _editDisplayModelFactory();
			vm.Display = display;

			// Any result other than Yes counts as a cancel, and the recent displays are then not
			// saved.
			if (await vm.ShowDialog() != DialogResult.Yes)
				return CommandResult.Cancelled;

			// The recent displays are saved only after the rename is confirmed.
			CommandContext.NavigationService.Presentation.SaveRecentDisplays();
			return CommandResult.Completed;
		}
	}
}
