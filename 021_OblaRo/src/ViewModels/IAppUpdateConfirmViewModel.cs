using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model for the application update confirmation dialog.
/// </summary>
public interface IAppUpdateConfirmViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
    /// <summary>
    /// Gets or sets the update that the user is being asked to install.
    /// </summary>
    AppUpdate AppUpdate { get; set; }
}
