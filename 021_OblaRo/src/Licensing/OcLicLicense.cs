/*
 * Loads a license file from disk and checks it with an RSA public key, reusing the loading and
 * validation in OcLicLicenseFile. The constructor stores the path, the key and the provider's
 * Paths. Validate reloads the file each time before running the base validation.
 */
namespace OblaRo.Licensing
{
    public class OcLicLicense : OcLicLicenseFile, IFileLicense
    {
        public OcLicLicense(string licenseFilePath, System.Security.Cryptography.RSA rsaWithPublicKey, OcLicLicenseProvider provider)
        {
            this.LicenseFilePath = licenseFilePath;
            this.Paths = provider.Paths;
            this.RsaWithPublicKey = rsaWithPublicKey;
        }
        public bool LoadFile()
        {
            string licenseFilePath = this.LicenseFilePath;
            var rsaWithPublicKey = this.RsaWithPublicKey;
            // The file is opened read-only and closed when LoadFile returns. A missing file makes
            // FileStream throw rather than making LoadFile return false.
            using var licenseFileStream = new FileStream(licenseFilePath, FileMode.Open, FileAccess.Read);
            base.Load(licenseFileStream, rsaWithPublicKey);
            return true;
        }

        public override void Validate()
        {
            LoadFile();
            base.Validate();
        }

        public IO.IPaths Paths { get; }
        public System.Security.Cryptography.RSA RsaWithPublicKey { get; }
        public string LicenseFilePath { get; }
    }
}
