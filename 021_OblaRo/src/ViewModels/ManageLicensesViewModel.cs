/*
 * Drives the license-activation dialog, which lists the activations for a license and lets the
 * user deactivate one or open the online portal. Each time the view appears, the activations are
 * fetched again from the license service's default provider, using ActivationParameters. If that
 * fetch fails, the web portal is opened and the dialog closes. Deactivating the current machine
 * goes to the release-license command. Any other machine is confirmed with the user, deactivated
 * through the provider and then dropped from the bound list.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Services;
using System.Windows.Input;
using Command = OblaRo.Commands.Command;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(CreationPolicy.PerDependency, typeof(IManageLicensesViewModel))]
	public class ManageLicensesViewModel
		: DialogViewModelBase, IManageLicensesViewModel
	{
		#region Constructors

		public ManageLicensesViewModel(ILicenseService licenseService, IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			LicenseService = licenseService;

			DisplayName = "Manage License Activations";
		}

		#endregion

		#region AppContext Accessors

		public ILicenseService LicenseService { get; }

		#endregion

		#region Methods

		public async Task DeactivateLicense(LicenseActivation license)
		{
			// When the chosen license is this installation, the release-license command handles it
			// and no confirmation is shown here.
			if (license.InstallationId == LicenseService.Status.InstallationId)
			{
				await Commands.ReleaseLicense.Execute();
				return;
			}

			var messageParams = MessageBox.QuestionWithCancel
			(
				"Are you sure you want to remotely deactivate this license on '" + license.InstallationName + "'?" + Str.Nl2 +
				"You will be unable to use OblaRo on " + license.InstallationName + " until you reactivate the license on that device.",
				"Deactivate License",
				"Deactivate License"
			);
			messageParams.ButtonOrder = MessageBoxButtonOrder.CancelNo;

			var result = await NavigationService.ShowMessageDialog(messageParams);
			// Any answer other than Yes, such as Cancel or closing the dialog, leaves both the
			// license and the list unchanged.
			if (result != DialogResult.Yes) return;

			await LicenseService.DefaultProvider.Deactivate(ActivationParameters, license.InstallationId);
			// A new read-only array replaces the list so that the setter raises a change
			// notification. If the list is null or no longer holds the license, the property is
			// left as it is.
			var remaining = ActiveLicenses?.ToList();
			if (remaining is not null && remaining.Contains(license))
			{
				remaining.Remove(license);
				ActiveLicenses = remaining.ToReadOnly();
			}
		}

		public async Task OpenLicensePortal()
		{
			var provider = LicenseService.DefaultProvider;
			var url = provider.GetManageLicensesUrl(ActivationParameters);
			// When the provider has no portal URL, an error dialog is shown and the browser is not
			// opened.
			if (string.IsNullOrEmpty(url))
			{
				await ViewModelContext.NavigationService.ShowMessageDialog("Unable to open online license portal.");
				return;
			}

			await ViewModelContext.CommandManager.Commands.OpenInBrowser.Execute(url);
		}

		public async Task RefreshActivations()
		{
			var provider = LicenseService.DefaultProvider;
			try
			{
				var activations = await provider.GetActivations(ActivationParameters);
				// A null result from ToReadOnly falls back to an empty array, so after a
				// successful fetch the bound list is not null.
				ActiveLicenses = activations.ToReadOnly() ?? new List<LicenseActivation>().ToReadOnly();
			}
			catch (Exception)
			{
				// On any fetch failure, the portal is offered instead and the dialog closes with
				// Cancel. If there is no portal URL, the user sees the error dialog first.
				await OpenLicensePortal();
				await TryClose(DialogResult.Cancel);
			}
		}

		#endregion

		#region BaseOverride Events

		protected override void OnViewAppearing()
		{
			// The refresh is started without awaiting it, so the view appears before the fetch
			// completes. Any fault is passed to HandleFaulted.
			RefreshActivations().HandleFaulted();
			base.OnViewAppearing();
		}

		#endregion

		#region Properties

		public ILicenseActivationParameters ActivationParameters { get; set; }

		public IReadOnlyArray<LicenseActivation> ActiveLicenses
		{
			get => _activeLicenses;
			set => Notifier.SetProperty(ref _activeLicenses, value);
		}
		private IReadOnlyArray<LicenseActivation> _activeLicenses;

		public LicenseActivation SelectedLicense
		{
			get => _selectedLicense;
			set => Notifier.SetProperty(ref _selectedLicense, value);
		}
		private LicenseActivation _selectedLicense;

		public bool HasSelectedLicense => SelectedLicense is not null;

		public bool IsActivationApiUnavailable
		{
			get => _isActivationApiUnavailable;
			set => Notifier.SetProperty(ref _isActivationApiUnavailable, value);
		}
		private bool _isActivationApiUnavailable;

		/// <summary>
		/// The key from ActivationParameters is masked first. If there is none, the status's masked
		/// key is used, and otherwise an empty string.
		/// </summary>
		public string LicenseKeyMasked =>
			ActivationParameters?.LicenseKey?.Mask() ??
			LicenseService.Status.LicenseKeyMasked ??
			string.Empty;

		#endregion
	}
}
