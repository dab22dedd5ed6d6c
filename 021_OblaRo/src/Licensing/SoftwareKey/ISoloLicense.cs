/*
 * A file license that can also be validated, with an extended-validation switch and a bool result.
 */
namespace OblaRo.Licensing.SoftwareKey;

public interface ISoloLicense : IFileLicense
{
    bool Validate(bool extendedValidation);
}
