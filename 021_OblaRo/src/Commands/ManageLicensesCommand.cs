/*
 * Opens license management for the provider chosen by the activation parameters. Providers with
 * local management get an in-app dialog. Others get a portal address, which is opened through the
 * browser command, and the result of that command is returned. The command drops the valid-license
 * requirement for running and refuses to run while an emergency activation is in use.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Licensing;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IManageLicensesCommand))]
	public class ManageLicensesCommand : Command<ILicenseActivationParameters>, IManageLicensesCommand
	{
		private readonly Func<IManageLicensesViewModel> _manageLicensesModelFactory;

		private ILicenseService LicenseService { get; }

		public ManageLicensesCommand(ILicenseService licenseService, Func<IManageLicensesViewModel> licenseModelFactory, ICommandContext commandContext)
			: base(commandContext)
		{
			LicenseService = licenseService;
			DisplayName = "Manage License Activations";
			_manageLicensesModelFactory = licenseModelFactory;

			ExecutionRequires.ValidLicense = false;
		}

		protected override async Task<CommandResult> ExecuteOverride(ILicenseActivationParameters param, IExecutionStatus status)
		{
			if (LicenseService.IsEmergencyActivationInUse)
			{
				await NavigationService.ShowMessageDialog("Unable to manage licenses when using an emergency activation.");
				return CommandResult.Cancelled;
			}

			var provider = LicenseService.DefaultProvider;
			// The default provider is used unless a parameter is given and a provider exists for
			// its method; a failed lookup keeps the default.
			if (param is not null) provider = LicenseService.GetFirstProvider(param.Method) ?? provider;

			if (provider.HasLocalLicenseManagement)
			{
				var vm = _manageLicensesModelFactory();
				vm.ActivationParameters = param;
				await vm.ShowDialog();

				return CommandResult.Completed;
			}
			else
			{
				var url = provider.GetManageLicensesUrl(param);
				// A provider that returns no portal address gets a message dialog, and the command
				// ends as Cancelled without opening the browser.
				if (string.IsNullOrEmpty(url))
				{
					await NavigationService.ShowMessageDialog("Unable to open online license portal.");
					return CommandResult.Cancelled;
				}

				return await CommandContext.CommandManager.Commands.OpenInBrowser.Execute(url);
			}
		}
	}
}
