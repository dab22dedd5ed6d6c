using OblaRo.Collections;
using OblaRo.Licensing;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model for the dialog that manages software licenses.
/// </summary>
public interface IManageLicensesViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
    /// <summary>
    /// Gets or sets the licenses that are currently activated.
    /// </summary>
    IReadOnlyArray<LicenseActivation> ActiveLicenses { get; set; }

    /// <summary>
    /// Gets or sets the collection of parameters for license activation.
    /// </summary>
    ILicenseActivationParameters ActivationParameters { get; set; }

    /// <summary>
    /// Deactivates a license asynchronously.
    /// </summary>
    Task DeactivateLicense(LicenseActivation license);
} // interface IManageLicensesViewModel
