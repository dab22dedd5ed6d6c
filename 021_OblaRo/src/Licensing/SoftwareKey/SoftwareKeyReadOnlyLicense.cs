/*
 * A license whose content always comes from the online activation and license services. The
 * returned content is written through FileLicenseHelper and then reloaded from disk, so memory
 * matches the file. Activation, deactivation and refresh each create a service object from a
 * lazily built SoloWebServiceHelper. When creation fails they copy the helper's error onto
 * LastError, and every operation reports only a bool with details left in LastError. Validate
 * reloads the file, rebuilds CustomData, optionally refreshes online, then runs clock, product and
 * system identifier checks. A revocable server error deletes the local file.
 */
using com.softwarekey.Client.Licensing;
using OblaRo.IO;

namespace OblaRo.Licensing.SoftwareKey
{
    public class SoftwareKeyReadOnlyLicense : com.softwarekey.Client.Licensing.License, ISoloLicense, IFileLicense
	{
        
        public SoftwareKeyReadOnlyLicense(string licenseFilePath, SoloOnlineLicenseProvider provider)
            : base(SoloConfiguration.EncryptionKey, useMachineIdentifier: true, includeMacAddress: true, 
                    SoloConfiguration.ThisProductID, SoloConfiguration.ThisProductVersion, 
                    SoloConfiguration.SystemIdentifierAlgorithms)
		{
            this.LicenseFilePath = licenseFilePath;
            this.Paths = provider.Paths;
            InstallationName = Environment.MachineName;

            // The helper, and the read of provider.Proxy, is deferred until the first online call;
            // a null proxy falls back to default ProxySettings.
            _webHelper = new Lazy<SoloWebServiceHelper>(() =>
            {
                var proxySettings = provider.Proxy ?? new OblaRo.Settings.ProxySettings();
                return new SoloWebServiceHelper(proxySettings);
            });
        }

        protected IPaths Paths { get; }

        public string LicenseFilePath { get; }

        private SoloWebServiceHelper WebHelper => _webHelper.Value;

        private readonly Lazy<SoloWebServiceHelper> _webHelper;

        /// <summary>
        /// IOException from the base load becomes false, while other exceptions propagate. The
        /// calls elsewhere in this class that pass a path bind to the base LoadFile(string)
        /// overload and do not get this catch.
        /// </summary>
        public bool LoadFile()
        {
            try
            {
                return base.LoadFile(this.LicenseFilePath);
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool ActivateOnline(int licenseId, string password)
        {
            var lfContent = "";
            var xmlActivationSvcObj = WebHelper.CreateXmlActivationServiceObject();
            if (xmlActivationSvcObj == null)
            {
                this.LastError = this.WebHelper.LastError;
                return false;
            }

            // The base call fills lfContent through the ref parameter; only on success is it
            // written and reloaded.
            if (ActivateInstallationLicenseFile(licenseId, password, xmlActivationSvcObj, ref lfContent) == false)
                return false;

            return SaveLicenseFile(lfContent);
        }

        public bool DeactivateOnline()
        {
            if (LoadFile(this.LicenseFilePath) == false)
            {
                return false;
            }

            var xmlActivationSvcObj = WebHelper.CreateXmlActivationServiceObject();
            if (xmlActivationSvcObj == null)
            {
                this.LastError = this.WebHelper.LastError;
                return false;
            }

            // The file is removed both on successful deactivation and when the server error is
            // revocable. Both cases return true, so a license the server has already revoked still
            // counts as deactivated.
            if (DeactivateInstallation(xmlActivationSvcObj) ||
                this.LastError.ShouldLicenseBeRevoked())
            {
                try
                {
                    // Once the license has been deactivated, remove the license file to prevent user
                    // from attempting to use the deactivated license
                    if (File.Exists(this.LicenseFilePath))
                        File.Delete(this.LicenseFilePath);
                }
                catch
                {
                    // Ignore exception. 
                    // We are just tyring to remove the artifact in the install location
                    // to prevent accidental use of the license.
                    // We don't want to interrutp the user's deactivation process to notify them of this failure.
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Any exception from writing, reloading or parsing custom data becomes error 9201 with the
        /// exception attached. On the normal path the file is reloaded so that in-memory fields
        /// reflect what was written.
        /// </summary>
        public bool SaveLicenseFile(string lfContent)
        {
            bool retValue;
            try
            {
                if (FileLicenseHelper.WriteFileContents(this, lfContent, Paths) == false)
                    return true;

                retValue = LoadFile(this.LicenseFilePath);
                RefreshCustomData();
            }
            catch (Exception ex)
            {
                this.LastError = new LicenseError(9201, ex);
                return false;
            }

            return retValue;
        }

        /// <summary>
        /// The steps run in order: reload, custom data, optional refresh, then local checks. A
        /// failed refresh blocks only when its error is not a network error and a refresh is
        /// required, so an unreachable server is tolerated. A revocable LastError blocks
        /// regardless.
        /// </summary>
        public bool Validate(bool extendedValidation)
        {
            if (LoadFile(this.LicenseFilePath) == false)
            {
                return false;
            }

            RefreshCustomData();

            if (extendedValidation && this.IsRefreshLicenseAttemptDue())
            {
                var refreshSuccessful = RefreshLicense();
                var refreshRequired = this.IsRefreshLicenseRequired();

                if (refreshSuccessful == false && this.LastError.IsNetworkError() == false && refreshRequired == true)
                {
                    return false;
                }

                if (this.LastError.ShouldLicenseBeRevoked())
                {
                    return false;
                }
            }

            var validationList = new List<SystemValidation>
			{
				new SystemClockValidation(),
				new LicenseProductValidation(this, ThisProductID)
			};

            var currentIdentifierList = CurrentIdentifiers;

            if (this.IsVolumeLicense())
            {
                new LicenseIDIdentifierAlgorithm().GetIdentifier(this.LicenseID);
            }

            // The first failing check's error is copied to LastError and the remaining checks are
            // skipped.
            foreach (SystemValidation sv in validationList)
            {
                if (sv.Validate() == false)
                {
                    this.LastError = sv.LastError;
                    return false;
                }
            }

            // The identifier check runs last, so clock and product failures are reported before
            // hardware mismatches.
            return this.ValidateSystemIdentifiers();

        }

        /// <summary>
        /// Reloads and rebuilds custom data before calling the service so the request reflects the
        /// file on disk. On a revocable failure the file is deleted, but false is still returned.
        /// </summary>
        private bool RefreshLicense()
		{
            if (LoadFile(this.LicenseFilePath) == false)
            {
                return false;
            }

            RefreshCustomData();

            var xmlLicenseSvc = this.WebHelper.CreateXmlLicenseFileServiceObject();
            if (xmlLicenseSvc == null)
            {
                this.LastError = WebHelper.LastError;
                return false;
            }
            xmlLicenseSvc.Timeout = 15000;

            var lfContent = "";
            if (RefreshLicense(xmlLicenseSvc, ref lfContent) == false)
            {
                if (this.LastError.ShouldLicenseBeRevoked())
                {
                    try
                    {
                        // Once the license has been deactivated, remove the license file to prevent user
                        // from attempting to use the deactivated license
                        if (File.Exists(this.LicenseFilePath))
                            File.Delete(this.LicenseFilePath);
                    }
                    catch
                    {
                        // Ignore exception. 
                        // We are just tyring to remove the artifact in the install location
                        // to prevent accidental use of the license.
                        // We don't want to interrutp the user's deactivation process to notify them of this failure.
                    }

                }

                return false;
            }

            return SaveLicenseFile(lfContent);
        }

        /// <summary>
        /// Missing or unparsable custom data resets CustomData to a new empty instance rather than
        /// keeping the previous value.
        /// </summary>
        private void RefreshCustomData()
        {
            if (SoloCustomData.TryParse(this.ProductOption?.CustomData, out var parsedCustomData) == true)
            {
                CustomData = parsedCustomData;
            }
            else
            {
                CustomData = new SoloCustomData();
            }
        }

        /// <summary>
        /// Hides the base Aliases member; every read returns a new empty list.
        /// </summary>
        internal new List<LicenseAlias> Aliases => new(new LicenseAlias[] { });
        public SoloCustomData CustomData { get; set; } = new SoloCustomData();

        public bool IsEvaluation => false;
    }
}
