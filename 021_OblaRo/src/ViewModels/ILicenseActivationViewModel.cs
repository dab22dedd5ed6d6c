/*
 * Declares nothing beyond IDialogViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels;

public interface ILicenseActivationViewModel : IDialogViewModel
{
}
