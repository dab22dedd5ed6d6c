/*
 * A license that this machine creates and rewrites itself: evaluations, trigger-code activation,
 * online refresh, and encrypted state for offline manual-action sessions. Writes follow the
 * pattern WriteAliases then WriteLicenseFile. The two SaveLicenseFile overloads and
 * CreateEvaluation differ in how many alias writes must succeed. Activate checks the entered code
 * pair with PLUS4Methods and the configured seeds, then ProcessTriggerCode sets TriggerCode to 1
 * or 10, adjusts dates and saves. Session state lives in ManualAction.xml beside the license file,
 * is AES-GCM encrypted with SoloConfiguration.ManualActionKey, and is deleted once read.
 */
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Compatibility.ProtectionPLUS4;
using OblaRo.Settings;
using OblaRo.IO;

namespace OblaRo.Licensing.SoftwareKey
{
    public class SoftwareKeyWriteableLicense : com.softwarekey.Client.Licensing.WritableLicense, ISoloLicense, IFileLicense
	{
        public SoftwareKeyWriteableLicense(string licenseFilePath, SoloOfflineLicenseProvider provider)
			: base(SoloConfiguration.EncryptionKey, useMachineIdentifier: true, includeMacAddress: true, 
                    SoloConfiguration.ThisProductID, SoloConfiguration.ThisProductVersion, 
                    SoloConfiguration.SystemIdentifierAlgorithms)
		{
            this.LicenseFilePath = licenseFilePath;
            this.Paths = provider.Paths;
            var directoryPath = Path.GetDirectoryName(licenseFilePath)!;
            ManualActionSessionStatePath = Path.Combine(directoryPath, "ManualAction.xml");
            WebHelper = new SoloWebServiceHelper(provider.Proxy ?? new ProxySettings());

            InstallationName = Environment.MachineName;
        }

        public SoloCustomData CustomData { get; } = new SoloCustomData();

        private IPaths Paths { get; }

        public string LicenseFilePath { get; }

        private string ManualActionSessionStatePath { get; }

        private SoloWebServiceHelper WebHelper { get; }

        /// <summary>
        /// Unlike the read-only license, no IOException is caught here.
        /// </summary>
        public bool LoadFile()
        {
            return base.LoadFile(this.LicenseFilePath);
        }

        /// <summary>
        /// A code pair that fails validation sets error 9010. Otherwise the decoded trigger number
        /// and event data go to ProcessTriggerCode along with the license ID and password.
        /// </summary>
        public bool Activate(int licenseId, string password, int userCode1, int userCode2, int actCode1, int actCode2)
        {
            int triggerCodeNumber, triggerCodeEventData;

            if (PLUS4Methods.ValidateTriggerCode(actCode1, actCode2, userCode1, userCode2,
                SoloConfiguration.TriggerCodeSeed, SoloConfiguration.RegKey2Seed,
                out triggerCodeNumber, out triggerCodeEventData) == false)
            {
                base.LastError = new LicenseError(9010);
                return false;
            }

            return ProcessTriggerCode(licenseId, password, triggerCodeNumber, triggerCodeEventData);
        }

        /// <summary>
        /// A failed service creation sets error 9100 rather than copying the helper's error. On a
        /// revocable failure, RemoveLicense resets this instance to an expired evaluation before
        /// deleting the file. The saved content does not force alias updates.
        /// </summary>
        public bool RefreshLicense()
        {
            var lfContent = "";
            var xmlLicenseSvc = WebHelper.CreateXmlLicenseFileServiceObject();
            if (xmlLicenseSvc == null)
            {
                this.LastError = new LicenseError(9100);
                return false;
            }
            if(base.RefreshLicense(xmlLicenseSvc, ref lfContent) == false)
			{
                if (this.LastError.ShouldLicenseBeRevoked())
                {
                    // If the server indicates that the license should be revoked, remove the license file
                    // to prevent the user from attempting to use the revoked license.
                    RemoveLicense();
                }

                return false;
            }

            return SaveLicenseFile(lfContent, forceAliasUpdates: false);
        }

        /// <summary>
        /// The checks run in order. A downloadable license never stamped by trigger code 18 fails
        /// with 9202. Volume and other downloadable licenses return false without a new error. Then
        /// identifiers are checked, then clock and product, plus effective dates for time-limited
        /// or default-typed licenses.
        /// </summary>
        public bool Validate(bool extendedValidation)
        {
            if (this.ProductOption.OptionType == LicenseProductOption.ProductOptionType.DownloadableLicenseWithTriggerCodeValidation
                && DateTime.MinValue == DateDownloadableLicenseValidated)
            {
                // Not validating if time period for downloadable license hasn't been verified
                this.LastError = new LicenseError(9202);
                return false;
            }

            if (this.ProductOption.OptionType == LicenseProductOption.ProductOptionType.VolumeLicense ||
                this.ProductOption.OptionType == LicenseProductOption.ProductOptionType.DownloadableLicenseWithTriggerCodeValidation)
            {
                // Volume and downloadable licenses are not validated here
                return false;
            }

            if (this.ValidateSystemIdentifiers() == false)
            {
                return false;
            }

            var validationList = new List<SystemValidation>
			{
				new SystemClockValidation(),
				new LicenseProductValidation(this, ThisProductID)
			};

            if (LicenseTypes.TimeLimited == this.GetLicenseType() || default(LicenseTypes) == this.GetLicenseType())
            {
                validationList.Add(new LicenseEffectiveDateValidation(this));
            }

            foreach (SystemValidation sv in validationList)
            {
                if (sv.Validate() == false)
                {
                    this.LastError = sv.LastError;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example: duration 30 with extendExisting and an end date 10 days from today gives today
        /// plus 40. An end date already past adds nothing. When duration is zero or negative or
        /// extendExisting is false, the result is today plus duration. Remaining days are truncated
        /// by the int cast.
        /// </summary>
        internal DateTime CalculateNewEffectiveEndDate(int duration, bool extendExisting)
        {
            if (duration > 0 && extendExisting == true)
            {
                var remainingDays = (int)(this.EffectiveEndDate.Subtract(DateTime.UtcNow.Date)).TotalDays;
                if (remainingDays > 0)
                {
                    duration += remainingDays;
                }
            }

            var today = DateTime.UtcNow.Date;
            return today.AddDays(duration);
        }

        internal void ClearActivationDetails()
        {
            this.LicenseID = 0;
            this.InstallationID = "";
            InstallationName = "";
        }

        internal bool CreateExpiredEvaluation()
        {
            // Duration -1 sets both start and end to yesterday, so the evaluation is already over.
            // Aliases are skipped so no stored copy can replace it.
            return CreateEvaluation(-1, shouldCheckAliases: false, extendExisting: false);
        }

        internal bool CreateFreshEvaluation()
        {
            return CreateEvaluation(SoloConfiguration.FreshEvaluationDuration, shouldCheckAliases: true, extendExisting: false);
        }

        /// <summary>
        /// When aliases are checked and the most current one has ever been updated, that alias is
        /// restored to the file and memory instead of starting a new period. It fails only if its
        /// identifiers do not match this machine. Otherwise every activation field is reset, and
        /// the file is written only if at least one alias write succeeded.
        /// </summary>
        internal bool CreateEvaluation(int evaluationDuration, bool shouldCheckAliases, bool extendExisting)
		{
            int aliasWriteCount;
            int aliasWriteOkCount;

            if (shouldCheckAliases == true)
            {
                base.CheckAliases(out _, out _);
                var mostCurrentAlias = LicenseAlias.GetMostCurrentAlias(base.Aliases);

                if (mostCurrentAlias.LastUpdated != DateTime.MinValue)
                {
                    base.WriteAliasToLicenseFile(mostCurrentAlias, LicenseFilePath);
                    this.Load(mostCurrentAlias.Contents);

                    if (this.ValidateSystemIdentifiers() == false)
                    {
                        return false;
                    }

                    WriteAliases(out _, out _);

                    return true;
                }
            }

            this.TriggerCode = 0;
            this.Product.ProductID = this.ThisProductID;
            ClearActivationDetails();
            DateDownloadableLicenseValidated = DateTime.MinValue;

            // For a positive duration the start is today. Otherwise the start is shifted back, for
            // example -1 gives yesterday, so it matches the end date computed just below.
            if (evaluationDuration > 0)
            {
                this.EffectiveStartDate = DateTime.UtcNow.Date;
            }
            else
            {
                this.EffectiveStartDate = DateTime.UtcNow.Date.AddDays(evaluationDuration);
            }
            this.EffectiveEndDate = CalculateNewEffectiveEndDate(evaluationDuration, extendExisting);

            WriteAliases(out aliasWriteCount, out aliasWriteOkCount);
            if (aliasWriteOkCount < 1)
            {
                return false;
            }

            return base.WriteLicenseFile(this.LicenseFilePath);

        }

        /// <summary>
        /// Returns true unless CreateExpiredEvaluation throws; its bool result is ignored, and a
        /// failed delete is swallowed.
        /// </summary>
        internal bool RemoveLicense()
		{
            try
            {
                // Re-intialize the license with an expired evaluation
                CreateExpiredEvaluation();

                // Delete the license file
                try
                {
                    if (File.Exists(this.LicenseFilePath))
                        File.Delete(this.LicenseFilePath);
                }
                catch
                { }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Alias write counts are ignored; only the license file write decides the result.
        /// </summary>
        internal bool SaveLicenseFile()
		{
            WriteAliases(out _, out _);
            return base.WriteLicenseFile(this.LicenseFilePath);
        }

        /// <summary>
        /// Stricter than the parameterless overload: the content must load, the identifiers must
        /// match, and every alias write must succeed before the file is written.
        /// </summary>
        internal bool SaveLicenseFile(string licenseContent, bool forceAliasUpdates)
		{
            if (Load(licenseContent) == false)
            {
                return false;
            }
            
            if (this.ValidateSystemIdentifiers() == false)
            {
                return false;
            }

            WriteAliases(out int aliasWriteCount, out int aliasWriteOkCount, forceAliasUpdates);
            if (aliasWriteOkCount != aliasWriteCount)
            {
                return false;
            }
           
            return base.WriteLicenseFile(this.LicenseFilePath);
        }

        /// <summary>
        /// Mapping: 1 and 28 give TriggerCode 1. 10, 11 and 29 with event data of at least 1 give
        /// TriggerCode 10 and a new end date, where 11 replaces the remaining days instead of
        /// extending them. 18 gives TriggerCode 1 and stamps the downloadable validation date. 20
        /// creates an evaluation of event-data days that extends the current one. Example: code 10
        /// with event 30 and 5 days left gives today plus 35, and code 11 gives today plus 30. Save
        /// results are ignored, so true means only that the code and data were accepted.
        /// </summary>
        internal bool ProcessTriggerCode(int licenseID, string password, int triggerCodeNumber, int triggerCodeEventData)
		{
            bool ValidTriggerCode = true, ValidEventData = true;
            if (licenseID > 0)
            {
                this.LicenseID = licenseID;
            }

            switch (triggerCodeNumber)
            {
                case 1:
                case 28:
                    {
                        this.GetLicenseType();
                        TriggerCode = 1;
                        this.Product.ProductID = this.ThisProductID;
                        this.SaveLicenseFile();
                        break;
                    }
                case 10:
                case 11:
                case 29:
                {
                    if (triggerCodeEventData < 1)
                    {
                        ValidEventData = false;
                    }
                    else
                    {
                        this.GetLicenseType();
                        TriggerCode = 10;
                        this.EffectiveEndDate = CalculateNewEffectiveEndDate(triggerCodeEventData, extendExisting: triggerCodeNumber != 11);
                        this.Product.ProductID = this.ThisProductID;
                        this.SaveLicenseFile();
                    }
                }
                break;
                case 18:
                    {
                        TriggerCode = 1;
                        DateDownloadableLicenseValidated = DateTime.UtcNow; //update our timestamp to now
                        this.Product.ProductID = this.ThisProductID;
                        this.SaveLicenseFile();
                        break;
                    }
                case 20:
                    { 
                        
                        if(triggerCodeEventData < 1)
                        {
                            ValidEventData = false;
                        }
                        else
                        {
                            CreateEvaluation(triggerCodeEventData, false, true);
                        }
                        break;
                    }
                default:
                    {
                        ValidTriggerCode = false;
                        break;
                    }
                    
            }

            // Unknown trigger numbers report 9010 before any event-data problem; 9011 is used only
            // for event data below 1.
            if (!ValidTriggerCode)
            {
                base.LastError = new LicenseError(9010);
                return false;
            }

           if (!ValidEventData)
            {
                base.LastError = new LicenseError(9011);
                return false;
            }

           return true;
        }

        /// <summary>
        /// Writes only when the identifiers no longer match this machine; a matching license is
        /// left untouched.
        /// </summary>
        internal void UnloadLicense()
		{
            if (this.ValidateSystemIdentifiers())
            {
                return;
            }

            WriteAliases(out _, out _);
            base.WriteLicenseFile(this.LicenseFilePath);
        }

        /// <summary>
        /// Example: with a threshold of 300 seconds and a last logged time 10 minutes ahead of now,
        /// the difference is -600, which is at most -300, so the result is true.
        /// </summary>
        internal static bool IsClockBackdatedAtRuntime(DateTime lastLoggedUtcTime)
        {
            return DateTime.UtcNow.Subtract(lastLoggedUtcTime).TotalSeconds <= (-1 * SoloConfiguration.RuntimeBackdateThresholdSeconds);
        }

        /// <summary>
        /// The file is deleted right after reading and before decryption, so the state can be read
        /// once. A missing file, a wrong key, a failed tag check or bad base64 all yield an empty
        /// string.
        /// </summary>
        internal string LoadManualActionSessionState()
		{
            var sessionData = "";

            try
            {
                var tmpFilePath = ManualActionSessionStatePath;
                sessionData = File.ReadAllText(tmpFilePath);

                File.Delete(tmpFilePath);

                sessionData = DecryptManualActionData(sessionData);
            }
            catch (Exception)
            {
                sessionData = "";
            }

            return sessionData;
        }

        /// <summary>
        /// Any failure is ignored. If encryption fails, an empty string is written, which later
        /// decrypts to an empty string.
        /// </summary>
        internal void SaveManualActionSessionState(string data)
		{
            try
            {
                File.WriteAllText(this.ManualActionSessionStatePath, EncryptManualActionData(data));
            }
            catch (Exception)
            {
                //ignore any errors
            }
        }

        /// <summary>
        /// The payload is base64 of a 12-byte random nonce, a 16-byte tag and ciphertext of the
        /// same length as the UTF-8 input, in that order. A key that is not 16, 24 or 32 bytes
        /// makes AesGcm throw, and this returns an empty string.
        /// </summary>
        private static string EncryptManualActionData(string data)
		{
            var encryptedManualActionSessionState = "";

            try
            {
                // Encrypt the content of the manual action
                var dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                var encKeyBytes = Convert.FromBase64String(SoloConfiguration.ManualActionKey);
                var nonce = new byte[System.Security.Cryptography.AesGcm.NonceByteSizes.MaxSize];
                System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
                var tag = new byte[System.Security.Cryptography.AesGcm.TagByteSizes.MaxSize];
                var cipherBytes = new byte[dataBytes.Length];
                using var aesGcm = new System.Security.Cryptography.AesGcm(encKeyBytes, tag.Length);
                aesGcm.Encrypt(nonce, dataBytes, cipherBytes, tag);

                var payload = new byte[nonce.Length + tag.Length + cipherBytes.Length];
                Buffer.BlockCopy(nonce, 0, payload, 0, nonce.Length);
                Buffer.BlockCopy(tag, 0, payload, nonce.Length, tag.Length);
                Buffer.BlockCopy(cipherBytes, 0, payload, nonce.Length + tag.Length, cipherBytes.Length);

                encryptedManualActionSessionState = Convert.ToBase64String(payload);
            }
            catch (Exception)
            {
                encryptedManualActionSessionState = "";
            }

            return encryptedManualActionSessionState;
        }

        /// <summary>
        /// Reverses EncryptManualActionData. Input shorter than 28 bytes, or a tag that does not
        /// match, yields an empty string.
        /// </summary>
        private static string DecryptManualActionData(string data)
		{
            var decryptedManualActionData = "";

            try
            {
                var dataBytes = Convert.FromBase64String(data);
                var encKeyBytes = Convert.FromBase64String(SoloConfiguration.ManualActionKey);
                var nonceSize = System.Security.Cryptography.AesGcm.NonceByteSizes.MaxSize;
                var tagSize = System.Security.Cryptography.AesGcm.TagByteSizes.MaxSize;
                if (dataBytes.Length < nonceSize + tagSize)
                {
                    return "";
                }

                var nonce = new ReadOnlySpan<byte>(dataBytes, 0, nonceSize);
                var tag = new ReadOnlySpan<byte>(dataBytes, nonceSize, tagSize);
                var cipherBytes = new ReadOnlySpan<byte>(dataBytes, nonceSize + tagSize, dataBytes.Length - nonceSize - tagSize);
                var rawDataBytes = new byte[cipherBytes.Length];
                using var aesGcm = new System.Security.Cryptography.AesGcm(encKeyBytes, tagSize);
                aesGcm.Decrypt(nonce, cipherBytes, tag, rawDataBytes);

                var sb = new System.Text.StringBuilder();
                foreach (var c in System.Text.Encoding.UTF8.GetChars(rawDataBytes))
                {
                    sb.Append(c);
                }
                decryptedManualActionData = sb.ToString();
            }
            catch (Exception)
            {
                decryptedManualActionData = "";
            }

            return decryptedManualActionData;
        }

        /// <summary>
        /// Stored in the base UserDefinedDate1 so it is written with the license. DateTime.MinValue
        /// means not yet stamped; Validate checks for it and CreateEvaluation resets to it.
        /// </summary>
        internal DateTime DateDownloadableLicenseValidated
        {
            get { return this.UserDefinedDate1; }
            set { this.UserDefinedDate1 = value; }
        }

        /// <summary>
        /// If the license file is writeable or read only
        /// </summary>
        internal bool IsWritable => true;

        public bool IsEvaluation => false;
    }
}
