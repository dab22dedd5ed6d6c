/*
 * Brings up the Extension Studio by focusing an already shown studio or, when none is found,
 * creating one from the factory and showing it.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Properties;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowExtensionStudioCommand))]
	public class ShowExtensionStudioCommand : Command<object>, IShowExtensionStudioCommand
	{
		private readonly Func<IExtensionStudioViewModel> _studioFactory;

		public ShowExtensionStudioCommand(Func<IExtensionStudioViewModel> studioFactory, ICommandContext commandContext) : base(commandContext)
		{
			this.DisplayName = "Show Extension Studio";
			this.SearchHints = "plugin, extension, script, javascript, editor, compose, composer, console, studio";
			this._studioFactory = studioFactory;
		}

		protected override bool CanExecuteOverride(object parameter)
		{
			return Globals.HasFeature_Extensions;
		}

		protected override async Task<CommandResult> ExecuteOverride(object parameter, IExecutionStatus status)
		{
			// The search matches only studio view models whose IsShown is true, so a created but
			// hidden studio is not reused.
			IExtensionStudioViewModel vm = await this.CommandContext.NavigationService.Find<IExtensionStudioViewModel>(s => s.IsShown);

			if (vm != null)
				await this.CommandContext.NavigationService.SetFocus(vm, true);
			else
				await this.CommandContext.NavigationService.Show(this._studioFactory());

			return CommandResult.Completed;
		}
	}
}
