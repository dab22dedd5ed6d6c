using System.Collections.Generic;

namespace OblaRo.Licensing;

/// <summary>
///     Represents license activation parameters.
/// </summary>
public interface ILicenseActivationParameters
{
    /// <summary>
    ///     Gets the license activation method.
    /// </summary>
    LicenseActivationMethod Method { get; }

    /// <summary>
    ///     Gets the name associated with the license. This corresponds to the registered user's full name.
    /// </summary>
    string Name { get; }

    /// <summary>
    ///     Gets the code provided by the vendor to unlock the software.
    /// </summary>
    string LicenseKey { get; }

    /// <summary>
    ///     Gets the password that successfuly matches against the license key.
    /// </summary>
    string Password { get; }

    /// <summary>
    ///     Gets the path to the license file.
    /// </summary>
    string LicenseFilePath { get; }
        
    /// <summary>
    ///     Gets the offline request codes.
    /// </summary>
    /// <value>The offline request codes.</value>
    IReadOnlyList<string> OfflineRequestCodes { get; }

    /// <summary>
    ///     Gets the offline response codes.
    /// </summary>
    /// <value>The offline response codes.</value>
    IReadOnlyList<string> OfflineResponseCodes { get; }
}
