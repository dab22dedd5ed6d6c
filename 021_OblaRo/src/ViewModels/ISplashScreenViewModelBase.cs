using System.Threading.Tasks;
using OblaRo.Licensing;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents the view-models that provides all of the events and 
/// properties to the splash screen (intro).
/// </summary>
public interface ISplashScreenViewModelBase : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
    /// <summary>
    /// Opens an existing case.
    /// </summary>
    /// <param name="path">The path of the case to open.</param>
    Task OpenCase(string path);

    /// <summary>
    /// Called when the user taps on the Browse button
    /// to open a file dialog to find a case folder.
    /// </summary>
    Task BrowseForCaseFolder();

    /// <summary>
    /// Gets the license service for validation operations.
    /// </summary>
    ILicenseService LicenseService { get; }

    /// <summary>
    /// Gets the display name of the case.
    /// </summary>
    string CaseName { get; }

    /// <summary>
    /// Gets the path of the case.
    /// </summary>
    string Path { get; }
} // interface ISplashScreenViewModelBase
