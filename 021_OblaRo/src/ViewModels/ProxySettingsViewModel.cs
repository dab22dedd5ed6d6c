/*
 * Dialog view model for editing a ProxySettings object it creates itself. A Yes result is refused
 * with a warning when Port is 0; otherwise the base validation decides.
 */
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using System.ComponentModel;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IProxySettingsViewModel))]
public class ProxySettingsViewModel : DialogViewModelBase, IProxySettingsViewModel
{
    public ProxySettings Settings { get; } = new();
    
    public ProxySettingsViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        this.DisplayName = "Proxy Settings";
    }

    protected override async Task<bool> ValidateYesResult()
    {
        try
        {
            if (this.Settings.Port == 0)
            {
                const string msg = "Please enter a non-zero port number.";
                await this.NavigationService.ShowWarningDialog(msg, null);
                return false;
            }
        }
        catch (Exception x)
        {
            // An error while checking or warning is logged, and validation falls through to the
            // base check instead of refusing.
            Log.Handle(x, LogAspect.UI, false);
        }

        return await base.ValidateYesResult();
    }
}
