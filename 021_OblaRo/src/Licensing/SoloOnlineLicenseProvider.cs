/*
 * Manages Solo licenses activated online through read-only license objects. Activate chooses a
 * license path, calls ActivateOnline, syncs the license files and revalidates.
 * ValidateLicenseInternal deletes the license files when validation fails and syncs them when it
 * succeeds, so every validation call can change the files on disk. GetActivations, the remote
 * Deactivate overload and GetManageLicensesUrl work with the vendor's customer pages: they build
 * query-string URLs from the license ID and activation password, and GetActivations parses the
 * installation history HTML with regular expressions. TryGetLicenseIdPassword supplies those
 * credentials, either from the parameters or from the latest stored license.
 */
using com.softwarekey.Client.Licensing;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing.SoftwareKey;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OblaRo.Licensing
{
    /// <summary>
    /// Read-only licenses fit here because the license data comes from online activation, not from
    /// local code entry.
    /// </summary>
    public class SoloOnlineLicenseProvider : FileLicenseProvider<SoftwareKeyReadOnlyLicense>
    {
        public SoloOnlineLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService)
            : base(systemInfo, paths, licenseService)
        {
            ProviderName = "Online License Provider";
            HasManageLicensesUrl = true;
            // Local license management and a manage-licenses URL are both enabled, which backs
            // GetActivations, the remote Deactivate overload and GetManageLicensesUrl.
            HasLocalLicenseManagement = true;
            KeyCaption = "License ID";
            PasswordCaption = "Activation Password";
            IsPasswordRequired = true;
            IsKeyRequired = true;
        }

        public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; } =
                new[] { LicenseActivationMethod.SoloOnline };

        /// <summary>
        /// Lists the installations currently active under a license ID by fetching the first page
        /// of InstallationHistory.aspx filtered to active entries. It cuts the results table into
        /// rows and parses each row into a LicenseActivation. Installations on this machine come
        /// first, followed by the rest, each group ordered by last-seen date, newest first.
        /// </summary>
        public override async Task<IReadOnlyList<LicenseActivation>> GetActivations(ILicenseActivationParameters param)
        {
            if (!TryGetLicenseIdPassword(param, out string licenseKey, out string activationPassword))
            {
                throw new ArgumentException("Invalid license ID or password.");
            }
            string sUrl = SoloConfiguration.CustomerPagesUrl + "InstallationHistory.aspx?";
            // The ID and password are placed unencoded in the query string, so the call depends on
            // them containing no characters that are special in URLs.
            string urlParams = string.Format("{0}LicenseID={1}&ActivationPassword={2}&FilterBy=Active&PageNumber=1",
                sUrl, licenseKey, activationPassword);
            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, urlParams);

            HttpResponseMessage response = await client.SendAsync(request);
            // A non-success HTTP status throws HttpRequestException here, before any parsing.
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync();

            // RegexOptions.Singleline is not set, so '.' stops at newlines: the opening tag
            // through </table> must sit on one line to match. The greedy group then runs to the
            // last </table> on that line.
            var tableRegex = new Regex(@"<table[^>]+id=""tblContents""[^>]*>(?<tableData>.*)</table>");
            var tableMatch = tableRegex.Match(responseContent);
            if (!tableMatch.Success)
            {
                ThrowParseException();
            }

            var tableData = tableMatch.Groups["tableData"].Value;
            var rows = new List<string>();
            var hasMoreRows = true;
            // Rows are cut from the end backwards, one "<tr" at a time. Inserting each at index 0
            // keeps page order: for header, A and B rows, B is taken first, then A goes in front
            // of it, then the header row's "<th" stops the loop.
            while (hasMoreRows)
            {
                var lastTableRowStart = tableData.LastIndexOf("<tr", StringComparison.OrdinalIgnoreCase);
                // A "<tr" at index 0 is the table's first row, so this is the last pass; that row
                // is still taken below unless it is a header.
                if (lastTableRowStart <= 0)
                {
                    hasMoreRows = false;
                }

                if (lastTableRowStart >= 0)
                {
                    var rowHtml = tableData[lastTableRowStart..];
                    if (!rowHtml.Contains("<th"))
                    {
                        rows.Insert(0, rowHtml);
                        tableData = tableData[..lastTableRowStart];
                    }
                    else
                    {
                        hasMoreRows = false;
                    }
                }
            }
            // With no data rows, anything left in the table, including a lone header row, is
            // treated as unparsable; only a completely empty table returns an empty list.
            if (rows.Count == 0)
            {
                if (tableData.Length > 0)
                {
                    ThrowParseException();
                }
                return [];
            }

            // This machine's installation ID from the license service decides which entries are
            // local.
            var installationId = LicenseService.Status.InstallationId;
            var all = new List<LicenseActivation>();

            // The anchored pattern expects six cells per row. It captures the 1st cell as
            // installation ID, the 3rd as activation date, the 4th as last-seen date (which may be
            // empty) and the text of a div in the 6th as name; any row that does not fit aborts
            // the whole call.
            var rowRegex = new Regex(@"^<tr.*><td.*>(?<installId>[^<]+)</td><td.*>.*</td><td.*>(?<activatedDate>[^<]+)</td><td.*>(?<seenDate>[^<]*)</td><td.*>.*</td><td.*><div.*>(?<name>[^<]+)</div></div></td></tr>$");
            foreach (var row in rows)
            {
                var match = rowRegex.Match(row);
                if (!match.Success)
                {
                    ThrowParseException();
                }

                var id = match.Groups["installId"].Value;
                var activatedDate = match.Groups["activatedDate"].Value;
                var seenDate = match.Groups["seenDate"].Value;
                var name = match.Groups["name"].Value;

                // Any installation whose ID differs from this machine's is marked remote.
                var isRemote = installationId != id;
                // The activation date must parse under the current culture or DateTime.Parse
                // throws. An unparsable or empty last-seen date becomes default(DateTime), which
                // sorts after every real date in the descending order.
                LicenseActivation activation = new()
                {
                    InstallationId = id,
                    InstallationName = name,
                    ActivationDate = DateTime.Parse(activatedDate),
                    LastSeenDate = DateTime.TryParse(seenDate, out DateTime _seenDate) ? _seenDate : default(DateTime),
                    IsRemote = isRemote,
                };
                all.Add(activation);
            }

            // Sort by the last-seen DESC
            all.Sort(Comparer<LicenseActivation>.Create(
                (x, y) => -Comparer<DateTime?>.Default.Compare(x?.LastSeenDate, y?.LastSeenDate))
            );

            // Move the local activations to the top of the activation lists while still maintaining the sort
            var remotes = all.Where(a => a.IsRemote == false).ToList();
            // The list called remotes holds the entries whose IsRemote is false. InsertRange
            // places them at index 0 in the order the sort left them.
            all.RemoveEach(remotes, false);
            all.InsertRange(0, remotes);

            return all;
        }

        /// <summary>
        /// Every HTML shape mismatch surfaces as this one generic exception message.
        /// </summary>
        static void ThrowParseException()
        {
            throw new Exception("Unable to parse response from license server.");
        }

        /// <summary>
        /// Deactivates a single installation, which may be on another machine, by requesting
        /// InstallationHistory.aspx with Deactivate=True. Only the HTTP status is checked; the
        /// response body is never read.
        /// </summary>
        public override async Task Deactivate(ILicenseActivationParameters param, string installationId)
        {
            if (!TryGetLicenseIdPassword(param, out string licenseKey, out string activationPassword))
            {
                throw new ArgumentException("Invalid license ID or password.");
            }

            string sUrl = SoloConfiguration.CustomerPagesUrl + "InstallationHistory.aspx?";
            string urlParams = string.Format("{0}LicenseID={1}&ActivationPassword={2}&Deactivate=True&InstallationID={3}",
                sUrl, licenseKey, activationPassword, installationId);
            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, urlParams);

            HttpResponseMessage response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Offers the stored license's details for reuse only when that license validates as
        /// active. The check runs ValidateLicenseInternal, which deletes the license files if
        /// validation fails.
        /// </summary>
        public override bool TryGetActivationParameters(out LicenseActivationParameters param)
        {
            param = default(LicenseActivationParameters);
            var license = GetLatestLicense();
            if (license == null)
            {
                return false;
            }

            var status = ValidateLicenseInternal(license, false);
            if (!status.IsActive())
            {
                return false;
            }

            // The two nulls leave out offline request and response codes, which online activation
            // does not use.
            param = new LicenseActivationParameters(LicenseActivationMethod.SoloOnline,
                    license.LicenseeName,
                    license.LicenseID.ToString(),
                    license.ActivationPassword,
                    null, null, license.LicenseFilePath);
            return true;
        }

        /// <summary>
        /// Builds the License.aspx link with the same unencoded ID and password query parameters as
        /// the history page.
        /// </summary>
        public override string GetManageLicensesUrl(ILicenseActivationParameters param)
        {
            if (!TryGetLicenseIdPassword(param, out string licenseKey, out string activationPassword))
            {
                throw new ArgumentException("Invalid license ID or password.");
            }
            string sUrl = SoloConfiguration.CustomerPagesUrl + "License.aspx?";
            return string.Format("{0}LicenseID={1}&ActivationPassword={2}",
                sUrl, licenseKey, activationPassword);
        }

        /// <summary>
        /// A null param falls back to the latest stored license, where a LicenseID of 0 counts as
        /// having no license. On failure both outputs are empty strings, never null.
        /// </summary>
        private bool TryGetLicenseIdPassword(ILicenseActivationParameters? param, out string? licenseKey, out string? activationPassword)
        {
            if (param is null)
            {
                var license = GetLatestLicense();
                if (license is null || license.LicenseID == 0)
                {
                    licenseKey = string.Empty;
                    activationPassword = string.Empty;
                    return false;
                }
                licenseKey = license.LicenseID.ToString();
                activationPassword = license.ActivationPassword;
            }
            else
            {
                licenseKey = param.LicenseKey ?? string.Empty;
                activationPassword = param.Password ?? string.Empty;
            }
            // Covers both sources, so a stored license whose activation password is blank also
            // fails.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(activationPassword))
            {
                licenseKey = string.Empty;
                activationPassword = string.Empty;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a read-only license into a status. Unlike the offline provider, it deletes the
        /// license files on failure and syncs them on success, and it fills in product and customer
        /// details from the license.
        /// </summary>
        protected override LicenseStatus ValidateLicenseInternal(SoftwareKeyReadOnlyLicense license, bool extendedValidation)
        {
            try
            {
                if (license?.Validate(extendedValidation) != true)
                {
                    var state = LicenseState.Flag_IsNotFound;
                    if (license is not null && license.TryGetErrorState(out var errorState))
                    {
                        // Report the specific error state only when it isn't an active one.
                        if (!errorState.IsActive())
                        {
                            state = errorState;
                        }
                    }

                    // A license that fails validation for any reason, including a null license,
                    // has its files deleted before the status is returned.
                    DeleteLicenseFiles();

                    return new LicenseStatus(this, state, license.GetDiagnosticCode());
                }

                // Check to see if grace period has expired
                var expiryDate = license.EffectiveEndDate;
                // No end date is marked by DateTime.MinValue; otherwise an end date more than one
                // day in the past, such as 3 days ago, reports Flag_IsExpired.
                if (license.EffectiveEndDate != DateTime.MinValue && license.EffectiveEndDate < DateTime.Now.AddDays(-1))
                {
                    // Perpetual licenses shows zero
                    return new LicenseStatus(this, LicenseState.Flag_IsExpired, license.GetDiagnosticCode());
                }

                // Product and option names are joined with a space, so product "App" with option
                // "Pro" shows as "App Pro".
                var product = license.Product.ProductName + " " + license.ProductOption.OptionName;
                var productId = license.InstallationID;

                var licenseState = LicenseState.Flag_IsActivated;

                string maskedId = (license.LicenseID != 0 ? MaskLicenseKey(license.LicenseID.ToString()) : "N/A");

                // Flags a license that is due to be refreshed online while still reporting it as
                // activated.
                if (license.IsRefreshLicenseRequireWarningDue(out var offlineDate))
                {
                    licenseState |= LicenseState.Flag_IsWithinOfflineWarningPeriod;
                }

                if (license.IsTimeLimitedWarningRequired())
                {
                    licenseState |= LicenseState.Flag_IsWithinExpiredWarningPeriod;
                }

                // Files are synced only after the license has passed validation and the expiry
                // check.
                SyncLicenseFiles(license);

                // Names are joined before trimming, so an empty first name with last name "Doe"
                // gives "Doe" rather than " Doe".
                var customerInfo = new CustomerInfo()
                {
                    OrganizationCaption = "Company",
                    Organization = license.Customer.CompanyName.Trim(),
                    Name = (license.Customer.FirstName + " " + license.Customer.LastName).Trim(),
                    Email = license.Customer.Email.Trim()
                };

                return new LicenseStatus(
                    this,
                    licenseState,
                    maskedId,
                    product,
                    expiryDate,
                    productId,
                    customer: customerInfo,
                    diagnosticCode: license.GetDiagnosticCode(),
                    diagnosticMessage: null);
            }
            catch (Exception ex)
            {
                Log.Warning("License validation exception: " + ex.Message, LogAspect.Licensing, ex.ToString());
                return new LicenseStatus(this, LicenseState.Flag_IsNotFound, license.GetDiagnosticCode(), ex.ToString());
            }
        }

        /// <summary>
        /// Deactivates the latest license online and deletes the local files only when the server
        /// call succeeds. A failed or throwing call leaves the files in place and returns
        /// LicenseState.Unknown.
        /// </summary>
        public override LicenseStatus Deactivate()
        {
            SoftwareKeyReadOnlyLicense? license = null;
            string? diagnosticCode = null;
            string? diagnosticCodeDetailed = null;

            try
            {
                license = GetLatestLicense();
                if (license is null)
                {
                    // With no stored license there is nothing to deactivate, so this returns not
                    // found without any online call.
                    return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
                }
                var result = license.DeactivateOnline();
                diagnosticCode = license.GetDiagnosticCode();
                if (result)
                {
                    DeleteLicenseFiles();
                    return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
                }
            }
            catch (Exception ex)
            {
                diagnosticCode = license.GetDiagnosticCode();
                diagnosticCodeDetailed = ex.ToString();
                if (string.IsNullOrWhiteSpace(diagnosticCode))
                {
                    diagnosticCode = ex.Message;
                }
            }

            return new LicenseStatus(this, LicenseState.Unknown, diagnosticCode, diagnosticCodeDetailed);
        }

        /// <summary>
        /// Rejects other methods, returns early if the same ID is already active, then deactivates,
        /// activates online into a fresh license object and revalidates.
        /// </summary>
        public override LicenseStatus Activate(LicenseActivationParameters param)
        {
            // Get a reference to the license (in case it's already activated so we can get diagnostic codes).
            SoftwareKeyReadOnlyLicense? license = null;
            try
            {
                if (param.Method != LicenseActivationMethod.SoloOnline)
                {
                    throw new ArgumentException("This provider is unable to activate using the specified method.");
                }

                var password = param.Password;
                var licenseId = 0;
                if (!int.TryParse(param.LicenseKey, out licenseId) || string.IsNullOrWhiteSpace(password))
                {
                    // Unlike the offline provider, a bad ID or password returns
                    // Flag_IsKeyOrPasswordInvalid directly instead of throwing.
                    return new LicenseStatus(this, LicenseState.Flag_IsKeyOrPasswordInvalid);
                }
                license = GetLatestLicense();
                // The pre-check may receive a null or invalid license, and in that case it deletes
                // the license files as part of validation.
                var validationStatus = ValidateLicenseInternal(license, true);
                if (validationStatus.IsActive() && license != null)
                {
                    if (license.LicenseID.ToString() == param.LicenseKey)
                    {
                        Log.Info("Solo license already activated: " + MaskLicenseKey(param.LicenseKey), LogAspect.Licensing);
                        return validationStatus;
                    }
                }

                // Any existing activation is released online before the new one is made.
                Deactivate();

                // Prefers the first path outside machine storage, then any first path, and throws
                // if none exist. For paths [machine, user], the user path is chosen.
                var licensePath = LicenseFilePaths.FirstOrDefault(p => !FileLicenseHelper.IsInMachineStorage(p, Paths)) ??
                                      LicenseFilePaths.FirstOrDefault() ??
                                      throw new Exception("No license paths found.");
                license = CreateLicense(licensePath);

                // The activation result is taken from a fresh license object, not from the one
                // loaded earlier.
                var licenseActivated = license.ActivateOnline(licenseId, password);
                var diagnosticCode = license.GetDiagnosticCode();
                if (!licenseActivated)
                {
                    var state = license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Flag_IsNotFound;
                    return new LicenseStatus(this, state, diagnosticCode);
                }

                // Syncs the activated license files before the final validation reads them back.
                SyncLicenseFiles(license);

                validationStatus = ValidateLicense(true);
                license = GetLatestLicense();
                diagnosticCode = license.GetDiagnosticCode();
                return validationStatus;
            }
            catch (Exception ex)
            {
                var diagnosticCode = license.GetDiagnosticCode();
                var diagnosticCodeDetailed = ex.ToString();
                var state = license != null && license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Flag_IsNotFound;
                return new LicenseStatus(this, state, diagnosticCode, diagnosticCodeDetailed);
            }
        }


        /// <summary>
        /// Binds each read-only license object to its file path and to this provider.
        /// </summary>
        protected override SoftwareKeyReadOnlyLicense CreateLicense(string path)
        {
            return new SoftwareKeyReadOnlyLicense(path, this);
        }

        /// <summary>
        /// Differs from the offline provider's "License.lfxt", so the two providers' license files
        /// have different names.
        /// </summary>
        protected override string LicenseFilename => "License.lfx";
    }
}
