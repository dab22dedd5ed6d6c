namespace OblaRo.Views;

/// <summary>
/// The About window that Help, About (on macOS the application menu's "About OblaRo") shows for
/// <see cref="ViewModels.IAboutViewModel"/>.
/// </summary>
[ServiceRegistration]
[WindowPresentation]
public partial class AboutView : AboutViewBase
{
    public AboutView()
    {
        InitializeComponent();
    }
}
