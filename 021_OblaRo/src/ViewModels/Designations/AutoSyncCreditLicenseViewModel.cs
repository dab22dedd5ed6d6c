/*
 * Dialog view model that collects a credit license ID and password and, when both are given, asks
 * the store client for the matching wallet ID. Before the view appears, the fields are filled from
 * CreditLicenseActivationParams, with nulls shown as empty text. On confirm there are three
 * outcomes: two blanks are accepted and reset the parameters, a half-filled pair is rejected with
 * a warning, and a full pair becomes online activation parameters used to fetch WalletId.
 * UseActiveLicenseKey is a separate path that blanks both fields, sets UseActivatedLicenseKey and
 * closes with Yes.
 */
using OblaRo.Licensing;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAutoSyncCreditLicenseViewModel))]
public class AutoSyncCreditLicenseViewModel : DialogViewModelBase, IAutoSyncCreditLicenseViewModel
{
	//--------------------------------------------------
	// Instance Fields

	private string _licenseId = string.Empty;
	private string _activationPassword = string.Empty;

	//--------------------------------------------------
	// Constructors

	public AutoSyncCreditLicenseViewModel(IStoreClient apiClient, IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "Enter License Credentials";
		YesOkCaption = "OK";
		StoreClient = apiClient;
	}

	//--------------------------------------------------
	// Methods

	public Task UseActiveLicenseKey()
	{
		// The flag is set before closing, so it is already true when the close is requested.
		UseActivatedLicenseKey = true;
		LicenseId = string.Empty;
		ActivationPassword = string.Empty;
		return TryClose(DialogResult.Yes);
	}

	//--------------------------------------------------
	// Overrides

	protected override void OnViewAppearing()
	{
		// Reset on every appearance, so a flag left over from a previous use of the dialog does
		// not carry into this one.
		UseActivatedLicenseKey = false;
		LicenseId = CreditLicenseActivationParams.LicenseKey ?? string.Empty;
		ActivationPassword = CreditLicenseActivationParams.Password ?? string.Empty;
		base.OnViewAppearing();
	}

	protected override async Task<bool> ValidateYesResult()
	{
		if (!await base.ValidateYesResult()) return false;

		try
		{
			// Returning success with no ID or password uses the currently activated license
			if (string.IsNullOrWhiteSpace(LicenseId) && string.IsNullOrWhiteSpace(ActivationPassword))
			{
				// Resetting to default leaves no explicit credentials for the caller. WalletId
				// keeps whatever value it had before.
				this.CreditLicenseActivationParams = default;
				return true;
			}

			// If just one is blank, we can't validate the license
			if (string.IsNullOrWhiteSpace(LicenseId) || string.IsNullOrWhiteSpace(ActivationPassword))
			{
				await NavigationService.ShowWarningDialog("Please enter a license ID and activation password, or " +
					"leave both blank to use the currently activated license.");
				return false;
			}

			// Get wallet ID from Store
			var actParams = LicenseActivationParameters.Online(LicenseId, ActivationPassword);
			// The parameters are stored before the store call. If GetWalletId throws, they still
			// hold the new credentials even though validation returns false.
			this.CreditLicenseActivationParams = actParams;
			this.WalletId = await StoreClient.GetWalletId(actParams);

			return true;
		}
		catch (Exception)
		{
			await NavigationService.ShowWarningDialog("No license was found matching these credentials.");
			return false;
		}
	}

	//--------------------------------------------------
	// Properties

	private IStoreClient StoreClient { get; }

	public string WalletId { get; private set; } = string.Empty;

	public string LicenseId
	{
		get => _licenseId;
		set => Notifier.SetProperty(ref _licenseId, value);
	}

	public string ActivationPassword
	{
		get => _activationPassword;
		set => Notifier.SetProperty(ref _activationPassword, value);
	}

	public LicenseActivationParameters CreditLicenseActivationParams { get; set; }

	public string? ActivatedLicenseKeyMasked { get; set; }

	/// <summary>
	/// True only when a masked key has been supplied that is not blank.
	/// </summary>
	public bool CanUseActivatedLicenseKey => !string.IsNullOrWhiteSpace(ActivatedLicenseKeyMasked);

	public bool UseActivatedLicenseKey { get; private set; }
}
