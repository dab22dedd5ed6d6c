/*
 * Drives the license activation dialog. It collects a name, key, password, license file path or
 * offline request and response codes, and checks them against the requirements of the provider
 * chosen for the current activation method. It then hands the parameters to the license service
 * and runs the EULA dialog if the service reports it pending. While the view is shown it listens
 * for license status messages and maps the service status onto the result properties. Choosing a
 * method sets the current provider and, for offline codes, fetches two request codes. Cancelling
 * without an active license asks the user whether to exit the app.
 */
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Threading;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(ILicenseActivationViewModel))]
    public class LicenseActivationViewModel : DialogViewModelBase, ILicenseActivationViewModel
    {
        /// <summary>
        /// Invoked once per activation that leaves the EULA pending, giving a fresh EULA dialog
        /// model each time.
        /// </summary>
        readonly Func<IEulaViewModel> _eulaModelFactory;
        /// <summary>
        /// Invoked on each ShowProxySettings call; the dialog it returns edits a copy of the proxy
        /// settings.
        /// </summary>
        readonly Func<IProxySettingsViewModel> _proxySettingsModelFactory;
        /// <summary>
        /// Backing field for IsActivating; CanActivate also reads it directly.
        /// </summary>
        bool _isActivating;
        /// <summary>
        /// Tri-state result: false when the license is inactive, true when active with no EULA
        /// pending, and null when active with the EULA pending or after a new license file has been
        /// picked.
        /// </summary>
        bool? _resultSuccess;
        bool _resultHasDetails;
        string? _resultMessage;
        /// <summary>
        /// Assign through ActivationMethod, not this field, so that the provider and the offline
        /// request codes are recomputed.
        /// </summary>
        LicenseActivationMethod _activationMethod;
        string? _licenseKey;
        string? _password;
        /// <summary>
        /// The two request codes are filled together from the license service; the response codes
        /// come only from user input.
        /// </summary>
        string? _offlineRequestCode;
        string? _offlineRequestCode2;
        string? _offlineResponseCode;
        string? _offlineResponseCode2;
        string? _name;

        /// <summary>
        /// Set by OnActivationModeChanged; while it is null, validation returns no parameters and
        /// CanManageLicense is false.
        /// </summary>
        ILicenseProviderInfo? _currentProvider;
        string? _licenseFilePath;

        /// <summary>
        /// Only stores dependencies; the status, method and provider are first filled in when the
        /// view appears.
        /// </summary>
        public LicenseActivationViewModel(Func<IEulaViewModel> eulaModelFactory,
            Func<IProxySettingsViewModel> proxySettingsModelFactory,
            ILicenseService licenseService,
            IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            _eulaModelFactory = eulaModelFactory;
            _proxySettingsModelFactory = proxySettingsModelFactory;
            LicenseService = licenseService;
            DisplayName = "Activate License";
        }

        public async Task ManageLicenses()
        {
            // Validation below shows its own warning on bad input, so each early return here
            // leaves the user already informed.
            if (!CanManageLicense) return;

            var param = await ValidateActivationParameters();
            if (!param.HasValue) return;

            // Receives the same validated parameters that activation would use.
            await Commands.ManageLicenses.Execute(param.Value);

            //
            // If the user added seats to the license, immediately present the activation UI.
            //
            if (LicenseService.Status.State.HasFlag(LicenseState.Flag_IsNoSeatsRemaining))
            {
                await ActivateLicense();
            }
        }

        public async Task BrowseToFile()
        {
            var filters = new FileFilter("OblaRo License Files", new[] { ".oclic" });
            var suggestedName = "OblaRo-license.oclic";
            var result = await NavigationService.ShowOpenFileDialog(filters, null, "Open License File", 
                filename: suggestedName);

            // A cancelled file dialog leaves the earlier path and result untouched.
            if (!result.Result) return;

            // Clears the earlier outcome so it is not shown as if it applied to the newly chosen
            // file.
            ResultSuccess = null;
            ResultMessage = null;
            ResultHasDetails = false;
            LicenseFilePath = result.Paths[0];
        }

        /// <summary>
        /// Runs the full validation and activates only when it yields parameters.
        /// </summary>
        public async Task ActivateLicense()
        {
            var param = await ValidateActivationParameters();
            if (!param.HasValue)
            {
                return;
            }

            await ActivateLicenseInternal(param.Value);
        }

        /// <summary>
        /// Skips ValidateActivationParameters because emergency parameters need no key, name or
        /// file.
        /// </summary>
        public async Task ActivateEmergencyLicense()
        {
            //
            // Confirm the user's choice.
            //
            var dialog = NavigationService.CreateMessageDialog();
            
            string message = "OblaRo will activate and be fully functional for 24 hours, then you will be required to re-activate using a valid license. " +
                "The emergency activation feature will remain unavailable for re-use until you have done so." + Str.Nl2 +
                "Do you want to continue with the 24-hour emergency activation?";

            dialog.Configure(message, "Emergency Activation", "Activate", "Cancel");
            dialog.Icon = MessageBoxIcon.Warning;
            dialog.ButtonOrder = MessageBoxButtonOrder.NoYesCancel;

            var result = await dialog.ShowDialog();
            // Any result other than Yes, including closing the dialog, cancels the emergency
            // activation.
            if (result != DialogResult.Yes) return;
            var param = LicenseActivationParameters.Emergency();
            await ActivateLicenseInternal(param);
        }

        /// <summary>
        /// Shared by normal and emergency activation. IsActivating stays true for the whole call,
        /// EULA dialog included, which makes CanActivate false. The finally block resets it even
        /// when activation throws. Exceptions go to Log.Handle and are not rethrown, so callers
        /// learn the outcome only from LicenseService.Status.
        /// </summary>
        protected async Task ActivateLicenseInternal(LicenseActivationParameters param)
        {
            try
            {
                IsActivating = true;
                await LicenseService.Activate(param);

                // The EULA step runs only if the status reports it pending after activation; a
                // refusal is passed to the service as a decline.
                if (LicenseService.Status.IsEulaPending())
                {
                    var eula = _eulaModelFactory();
                    await eula.ShowDialog();

                    if (eula.Agrees)
                    {
                        await LicenseService.AcceptEula();
                    }
                    else
                    {
                        await LicenseService.DeclineEula();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
            }
            finally
            {
                IsActivating = false;
            }
        }

        public void ShowStatusDetails()
        {
            try
            {
                // A null message becomes empty, so no dialog appears unless the status has
                // non-blank diagnostic text.
                var message = LicenseService.Status.DiagnosticMessage ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    var dialog = NavigationService.CreateMessageDialog();
                    dialog.Configure(message, "License Activation Results");
                    dialog.Icon = MessageBoxIcon.Information;
                    dialog.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
            }
        }

        public async Task ShowProxySettings()
        {
            // The dialog works on a copy, so cancelling discards edits.
            var dialog = _proxySettingsModelFactory();

            //Copy the current proxy settings to the settings view model before displaying.
            var proxy = OblaRoContext.AppSettings.Licensing.Proxy;
            proxy.CopyTo(dialog.Settings);

            var result = await dialog.ShowDialog();
            // Only a Yes result writes the edited values, and the same values go to both the app
            // settings and the license service proxy.
            if (result == DialogResult.Yes)
            {
                //Copy the proxy settings to the app context.
                dialog.Settings.CopyTo(proxy);

                //Copy the proxy settings to the license service.
                dialog.Settings.CopyTo(LicenseService.Proxy);
            }
        }

        /// <summary>
        /// Registers on each appearance and unregisters on each disappearance, so status messages
        /// refresh this model only while it is shown. The refresh after registering fills the
        /// fields from the current status.
        /// </summary>
        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            ViewModelContext.AppMessenger.Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);
            RefreshLicenseInfo();
        }

        protected override void OnViewDisappeared()
        {
            ViewModelContext.AppMessenger.Unregister<LicenseStatusChangedMessage>(this);
            base.OnViewDisappeared();
        }

        /// <summary>
        /// Closing with an active license is always allowed. Otherwise the user must confirm
        /// leaving unlicensed. On confirmation the exit command runs before true is returned; any
        /// other answer keeps the dialog open.
        /// </summary>
        protected override async Task<bool> ValidateCancelResult()
        {
            if (LicenseService.Status.IsActive())
            {
                return true;
            }
            else
            {
                var dialog = NavigationService.CreateMessageDialog();
                string message = "Would you like to close OblaRo without activating a license?" + Str.Nl2 +
                    "The next time you launch OblaRo you will be prompted again to activate a license."; 

                dialog.Configure(message, "Confirm", "Exit OblaRo", "Cancel");

                var result = await dialog.ShowDialog();
                if (result != DialogResult.Yes) return false;

                await Commands.Exit.Execute();
                return true;
            }
        }

        /// <summary>
        /// The Yes button closes the dialog only if the same validation as ActivateLicense passes;
        /// no activation runs here.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            var param = await ValidateActivationParameters();
            return param.HasValue;
        }

        /// <summary>
        /// Checks run in a fixed order: name, password, key, file. Each check applies only when the
        /// current provider flags it as required, and the first failure shows one warning and
        /// returns null. For example, a key entered without a password, on a provider requiring a
        /// password, warns about the password and never reaches the key check.
        /// </summary>
        async Task<LicenseActivationParameters?> ValidateActivationParameters()
        {
            var key = LicenseKey ?? string.Empty;
            var password = Password;
            var name = Name;
            var filePath = LicenseFilePath;

            bool hasKey = !string.IsNullOrWhiteSpace(key);
            bool hasPassword = !string.IsNullOrWhiteSpace(password);
            bool hasName = !string.IsNullOrWhiteSpace(name);
            bool hasFile = !string.IsNullOrWhiteSpace(filePath);

            bool missingKey = !hasKey;
            bool missingPassword = !hasPassword;
            bool missingName = !hasName;
            // A file also counts as missing when FileManager.IsFile rejects the path; the
            // null-forgiving use is reached only when hasFile is true, because || short-circuits.
            bool missingFile = !hasFile || !ViewModelContext.FileManager.IsFile(filePath!);

            var method = ActivationMethod;
            // Built before the checks and returned unchanged for the online and file methods;
            // offline codes return Phone parameters instead.
            var param = new LicenseActivationParameters(method, name, key, password, null, null, filePath);

            var provider = CurrentProvider;
            // With no provider, validation fails silently without a warning.
            if (provider == null) return null;

            if (missingName && provider.IsNameRequired)
            {
                var message = $"Please enter a valid {provider.NameCaption} and {provider.PasswordCaption}.";
                await ViewModelContext.NavigationService.ShowWarningDialog(message, "Activation Error");
                return null;
            }
            if (missingPassword && provider.IsPasswordRequired)
            {
                var message = $"Please enter a valid {provider.KeyCaption} and {provider.PasswordCaption}.";
                await ViewModelContext.NavigationService.ShowWarningDialog(message, "Activation Error");
                return null;
            }
            if (missingKey && provider.IsKeyRequired)
            {
                var message = $"Please enter a valid {provider.KeyCaption}.";
                await ViewModelContext.NavigationService.ShowWarningDialog(message, "Activation Error");
                return null;
            }
            if (missingFile && provider.IsFileRequired)
            {
                var message = $"Please choose a valid {provider.FileCaption}.";
                await ViewModelContext.NavigationService.ShowWarningDialog(message, "Activation Error");
                return null;
            }

            // Each non-blank request code needs a non-blank response code in the same slot; blank
            // request codes impose nothing. For example, request codes in both slots with only the
            // first response filled fails on slot 2, and the plural message appears because
            // request code 2 is present.
            if (ActivateUsingOfflineCodes)
            {
                var requestCodes = new[] { OfflineRequestCode ?? string.Empty, OfflineRequestCode2 ?? string.Empty };
                var responseCodes = new[] { OfflineResponseCode ?? string.Empty, OfflineResponseCode2 ?? string.Empty };

                bool hasRequestCode1 = !string.IsNullOrWhiteSpace(requestCodes[0]);
                bool hasRequestCode2 = !string.IsNullOrWhiteSpace(requestCodes[1]);
                bool hasResponseCode1 = !string.IsNullOrWhiteSpace(responseCodes[0]);
                bool hasResponseCode2 = !string.IsNullOrWhiteSpace(responseCodes[1]);

                if ((hasRequestCode1 && !hasResponseCode1)
                    || (hasRequestCode2 && !hasResponseCode2))
                {
                    var message = (hasRequestCode2 ? $"Please enter valid activation codes" : "Please enter a valid activation code") + " for phone activation.";
                    await NavigationService.ShowWarningDialog(message, "Activation Error");
                    return null;
                }
                else
                {
                    // Blank codes are passed as empty strings, never null, and both arrays always
                    // hold two entries.
                    return LicenseActivationParameters.Phone(key, password!, requestCodes, responseCodes);
                }
            }

            return param;
        }

        /// <summary>
        /// Details are offered only when the license is inactive and the status has diagnostic
        /// text. Each refresh, including every status-change message, sets ActivationMethod back to
        /// the default provider's first supported method. That requires the provider to list at
        /// least one method, and when the value differs the provider and codes are recomputed.
        /// </summary>
        void RefreshLicenseInfo()
        {
            var licenseStatus = LicenseService.Status;
            ResultMessage = licenseStatus.GetMessage();

            if (!licenseStatus.IsActive())
            {
                ResultSuccess = false;
                ResultHasDetails = !string.IsNullOrEmpty(licenseStatus.DiagnosticMessage);
            }
            else
            {
                if (licenseStatus.IsEulaPending())
                {
                    ResultSuccess = null;
                }
                else
                {
                    ResultSuccess = true;
                }
                ResultHasDetails = false;
            }

            var defaultProvider = LicenseService.DefaultProvider;
            ActivationMethod = defaultProvider.SupportedActivationMethods[0];

            // CanActivate and IsActivated are computed from the status, so their change
            // notifications are raised here by hand.
            OnPropertyChanged("CanActivate");
            OnPropertyChanged("IsActivated");
        }

        /// <summary>
        /// Runs only when ActivationMethod actually changes. Existing request codes are kept, and
        /// new ones are fetched only when either is blank. The guard checks for exactly two codes
        /// before either field is assigned.
        /// </summary>
        void OnActivationModeChanged()
        {
            CurrentProvider = LicenseService.GetFirstProvider(ActivationMethod);

            if (ActivateUsingOfflineCodes)
            {
                if (string.IsNullOrWhiteSpace(OfflineRequestCode) || string.IsNullOrWhiteSpace(OfflineRequestCode2))
                {
                    var codes = LicenseService.GetOfflineRequestCodes(out _);
                    Guard.IsCountBetween(2, 2, codes, nameof(codes));

                    OfflineRequestCode = codes[0];
                    OfflineRequestCode2 = codes[1];
                }
            }
        }

        /// <summary>
        /// Completes synchronously and ignores the cancellation token.
        /// </summary>
        Task HandleLicenseStatusChanged(object recipient, LicenseStatusChangedMessage message, CancellationToken token)
        {
            RefreshLicenseInfo();
            return Task.CompletedTask;
        }

        protected LicenseActivationMethod ActivationMethod
        {
            get => _activationMethod;
            set
            {
                // SetProperty returning false means the value did not change, so the provider
                // lookup and the notifications are skipped. OnActivationModeChanged runs first, so
                // the provider and codes are updated before the UI is told.
                if (!Notifier.SetProperty(ref _activationMethod, value)) return;
                OnActivationModeChanged();
                OnPropertyChanged("ActivateOnline");
                OnPropertyChanged("ActivateUsingOfflineCodes");
                OnPropertyChanged("ActivateUsingFile");
                OnPropertyChanged("ActivationMethod");
            }
        }
        public ILicenseService LicenseService { get; }
        /// <summary>
        /// Raises CanManageLicense as well, because that value derives from the provider.
        /// </summary>
        public ILicenseProviderInfo? CurrentProvider
        {
            get => _currentProvider;
            set
            {
                if (!Notifier.SetProperty(ref _currentProvider, value)) return;
                OnPropertyChanged("CanManageLicense");
                OnPropertyChanged("CurrentProvider");
            }
        }
        public bool CanActivate
        {
            // Reads the field rather than the property; false while an activation runs or once the
            // license is active.
            get => !LicenseService.Status.IsActive() && !_isActivating;
        }
        public bool IsActivated => LicenseService.Status.IsActive();
        public bool IsActivating
        {
            get => _isActivating;
            set
            {
                // CanActivate is raised on every assignment, even when the value is unchanged.
                Notifier.SetProperty(ref _isActivating, value);
                OnPropertyChanged("CanActivate");
            }
        }
        public bool? ResultSuccess
        {
            get => _resultSuccess;
            set => Notifier.SetProperty(ref _resultSuccess, value);
        }
        public string? ResultMessage
        {
            get => _resultMessage;
            set => Notifier.SetProperty(ref _resultMessage, value);
        }
        public bool ResultHasDetails
        {
            get => _resultHasDetails;
            set => Notifier.SetProperty(ref _resultHasDetails, value);
        }
        /// <summary>
        /// The three method flags work like radio buttons. Each getter compares against one method,
        /// and each setter selects its method without reading the assigned value, so assigning
        /// false also selects it.
        /// </summary>
        public bool ActivateOnline
        {
            get => ActivationMethod == LicenseActivationMethod.SoloOnline;
            set => ActivationMethod = LicenseActivationMethod.SoloOnline;
        }
        public bool ActivateUsingOfflineCodes
        {
            get => ActivationMethod == LicenseActivationMethod.SoloOfflineCodes;
            set => ActivationMethod = LicenseActivationMethod.SoloOfflineCodes;
        }
        public bool ActivateUsingFile
        {
            get => ActivationMethod == LicenseActivationMethod.OcLicFile;
            set => ActivationMethod = LicenseActivationMethod.OcLicFile;
        }
        public string? LicenseKey
        {
            get => _licenseKey;
            set => Notifier.SetProperty(ref _licenseKey, value);
        }
        public string? Name
        {
            get => _name;
            set => Notifier.SetProperty(ref _name, value);
        }
        public string? Password
        {
            get => _password;
            set => Notifier.SetProperty(ref _password, value);
        }
        public string? LicenseFilePath
        {
            get => _licenseFilePath;
            set => Notifier.SetProperty(ref _licenseFilePath, value);
        }
        public string? OfflineRequestCode
        {
            get => _offlineRequestCode;
            set => Notifier.SetProperty(ref _offlineRequestCode, value);
        }
        public string? OfflineRequestCode2
        {
            get => _offlineRequestCode2;
            set => Notifier.SetProperty(ref _offlineRequestCode2, value);
        }
        public string? OfflineResponseCode
        {
            get => _offlineResponseCode;
            set => Notifier.SetProperty(ref _offlineResponseCode, value);
        }
        public string? OfflineResponseCode2
        {
            get => _offlineResponseCode2;
            set => Notifier.SetProperty(ref _offlineResponseCode2, value);
        }
        /// <summary>
        /// The == true comparison turns a null provider into false.
        /// </summary>
        public bool CanManageLicense => CurrentProvider?.HasManageLicensesUrl == true;
    }
}
