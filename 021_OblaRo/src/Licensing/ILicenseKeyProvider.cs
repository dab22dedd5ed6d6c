/*
 * Supplies the license key as a string, masked on request, and an installation identifier.
 */
namespace OblaRo.Licensing;

public interface ILicenseKeyProvider
{
    string GetLicenseKey(bool mask = false);
    string GetInstallationId();
}
