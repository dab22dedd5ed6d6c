/*
 * Ways a license can be activated; None is zero and so is the default value.
 */
namespace OblaRo.Licensing;

public enum LicenseActivationMethod
{
    None = 0,
    Emergency,
    SoloOnline,
    SoloOfflineCodes,
    OcLicFile,
}
