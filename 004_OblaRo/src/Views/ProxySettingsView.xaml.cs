/*
 * A dialog view that turns off auto scaling before its XAML loads.
 */
namespace OblaRo.Views;

[ServiceRegistration]
public partial class ProxySettingsView : ProxySettingsViewBase
{
    public ProxySettingsView()
    {
        IsAutoScaleEnabled = false;

        InitializeComponent();
    }
}
