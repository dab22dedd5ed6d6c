using OblaRo.Extensions;
using OblaRo.Logging;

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

    private ViewModels.SplashScreenViewModelBase? Model => ViewModel as ViewModels.SplashScreenViewModelBase;

    private void HandleSupportSiteClick(object sender, System.Windows.RoutedEventArgs e) => Model?.OpenSupportSite().HandleFaulted(LogAspect.View);

    private void HandleTrainingSiteClick(object sender, System.Windows.RoutedEventArgs e) => Model?.OpenTrainingSite().HandleFaulted(LogAspect.View);
}
