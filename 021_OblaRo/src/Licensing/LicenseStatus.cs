/*
 * Holds an immutable snapshot of a license check: the state flags, the provider that produced it,
 * and optional key, expiry, lock, customer, SKU and diagnostic details. The three shorter
 * constructors fill the details they don't take with null and chain into the full constructor,
 * which is the only place the fields are set. Nothing changes after construction. The extension
 * methods in LicenseStatusExtensions produce changed copies by calling the full constructor again.
 * Being a record, two instances are equal when all their fields are equal.
 */
using OblaRo.Models;

namespace OblaRo.Licensing
{
    public sealed record LicenseStatus
    {
        /// <summary>
        /// The state is a set of bit flags rather than a single value: the extension methods
        /// combine and test it with |, &amp; and HasFlag.
        /// </summary>
        private readonly LicenseState _state;
        private readonly ILicenseProviderInfo _provider;
        private readonly string _licenseType;
        private readonly string _licenseKeyMasked;
        private readonly DateTime? _expirationDate;
        private readonly DateTime? _onlineValidationRequiredBefore;
        private readonly string _hardwareId;
        private readonly string _installationId;
        private readonly ICustomerInfo? _customer;
        private readonly Sku? _sku;
        private readonly string? _diagnosticCode;
        private readonly string? _diagnosticMessage;
        /// <summary>
        /// Used when nothing is known yet: the state is LicenseState.Unknown and only the
        /// diagnostic code and message are kept.
        /// </summary>
        public LicenseStatus(ILicenseProviderInfo provider, string? diagnosticCode = null, string? diagnosticMessage = null)
            : this(provider, state: LicenseState.Unknown,
                  licenseKeyMasked: null,
                  licenseType: null,
                  expirationDate: null,
                  installationId: null,
                  hardwareId: null,
                  onlineValidationRequiredBefore: null,
                  customer: null,
                  sku: null,
                  diagnosticCode,
                  diagnosticMessage)
        {
        }
        /// <summary>
        /// Records a known state, often a failure, without any license details; the diagnostics
        /// remain optional.
        /// </summary>
        public LicenseStatus(ILicenseProviderInfo provider, LicenseState state, string? diagnosticCode = null, string? diagnosticMessage = null)
            : this(provider, state: state,
                licenseKeyMasked: null,
                licenseType: null,
                expirationDate: null,
                installationId: null,
                hardwareId: null,
                onlineValidationRequiredBefore: null,
                customer: null,
                sku: null,
                diagnosticCode,
                diagnosticMessage)
        {
        }
        /// <summary>
        /// The non-nullable expiration date converts to DateTime? on the way to the full
        /// constructor. Installation, hardware, customer, SKU and diagnostics are left null.
        /// </summary>
        public LicenseStatus(ILicenseProviderInfo provider,
                LicenseState state,
                string? licenseKeyMasked,
                string? licenseType,
                DateTime expirationDate)
                : this(provider, state: state,
                      licenseKeyMasked: licenseKeyMasked,
                      licenseType: licenseType,
                      expirationDate: expirationDate,
                      installationId: null,
                      hardwareId: null,
                      onlineValidationRequiredBefore: null,
                      customer: null,
                      sku: null,
                      diagnosticCode: null,
                      diagnosticMessage: null)
        {
        }
        /// <summary>
        /// Every other constructor ends here, so this is the one place where a newly added field
        /// must be assigned.
        /// </summary>
        public LicenseStatus(ILicenseProviderInfo provider,
                LicenseState state,
                string? licenseKeyMasked,
                string? licenseType,
                DateTime? expirationDate,
                string? installationId,
                string? hardwareId = null,
                DateTime? onlineValidationRequiredBefore = null,
                ICustomerInfo? customer = null,
                Sku? sku = null,
                string? diagnosticCode = null,
                string? diagnosticMessage = null)
        {
            // The provider is checked before any field is set. GetInfo and GetMessage dereference
            // Provider without a null check of their own.
            Guard.IsNotNull(provider, nameof(provider));
            _state = state;
            _provider = provider;
            _expirationDate = expirationDate;
            _onlineValidationRequiredBefore = onlineValidationRequiredBefore;
            _hardwareId = hardwareId;
            _installationId = installationId;
            _licenseKeyMasked = licenseKeyMasked;
            _licenseType = licenseType;

            _diagnosticCode = diagnosticCode;
            _diagnosticMessage = diagnosticMessage;
            _customer = customer;
            _sku = sku;
        }
        public LicenseState State
        {
            get => _state;
        }
        /// <summary>
        /// Gets the license provider that was used to create this license status. This is useful for creating a new
        /// license status that is the same provider as the prior state but with a different state.
        /// </summary>
        public ILicenseProviderInfo Provider
        {
            get => _provider;
        }
        public string? LicenseType
        {
            get => _licenseType;
        }
        public string? LicenseKeyMasked
        {
            get => _licenseKeyMasked;
        }
        public DateTime? ExpirationDate
        {
            get => _expirationDate;
        }
        public DateTime? OnlineValidationRequiredBefore
        {
            get => _onlineValidationRequiredBefore;
        }
        /// <summary>
        /// The hardware ID that is valid for this license, which indicates that this license is node-locked.
        /// </summary>
        public string? HardwareId
        {
            get => _hardwareId;
        }
        /// <summary>
        /// The local installation ID that is valid for this license, which indicates that this license is
        /// installation-locked.
        /// </summary>
        public string? InstallationId
        {
            get => _installationId;
        }
        public ICustomerInfo? Customer
        {
            get => _customer;
        }
        public Sku? Sku
        {
            get => _sku;
        }
        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue count as no expiration, just as null does. For
        /// example, a status built with DateTime.MaxValue reports false here, so
        /// TryGetExpirationDate skips it.
        /// </summary>
        public bool HasExpiration
        {
            get => ExpirationDate is not null &&
                   ExpirationDate > DateTime.MinValue &&
                   ExpirationDate < DateTime.MaxValue;
        }
        /// <summary>
        /// An installation ID made only of spaces counts as absent, the same as null or empty.
        /// </summary>
        public bool HasInstallationId
        {
            get => !string.IsNullOrWhiteSpace(InstallationId);
        }
        /// <summary>
        /// When this is not blank, GetMessage appends it in parentheses to each failure message.
        /// </summary>
        public string? DiagnosticCode
        {
            get => _diagnosticCode;
        }
        public string? DiagnosticMessage
        {
            get => _diagnosticMessage;
        }
    }
}
