/*
 * Contract for a dialog view model that works with a wallet id and license activation parameters,
 * and can show a masked activated license key. It also supplies captions for yes/no/cancel and
 * OK/cancel prompts.
 */
using OblaRo.Devices;
using OblaRo.Licensing;

namespace OblaRo.ViewModels.Designations
{
    public interface IAutoSyncCreditLicenseViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
    {
        string WalletId { get; }

        bool UseActivatedLicenseKey { get; }
        LicenseActivationParameters CreditLicenseActivationParams { get; set; }
        string? ActivatedLicenseKeyMasked { get; set; }
    }
}
