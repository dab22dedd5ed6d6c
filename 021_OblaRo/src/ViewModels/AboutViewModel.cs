/*
 * Singleton about screen built on the splash-screen base. It opens on the license pane when
 * created and selects that pane again each time the view appears.
 */
using OblaRo.Licensing;
using OblaRo.Services;

using ShowcaseDesktopPlayer = OblaRo.ViewModels.IShowcasePlayerViewModel;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IAboutViewModel))]
public class AboutViewModel : SplashScreenViewModelBase, IAboutViewModel
{
    public AboutViewModel(ILicenseService licenseService, IUpdatesService updater, IShowcaseService showcase, Func<ShowcaseDesktopPlayer> showcasePlayerFactory, IViewModelContext viewModelContext) : base(licenseService, updater, showcase, showcasePlayerFactory, viewModelContext)
    {
        DisplayName = "";
        IsLicensePaneActive = true;
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // Set on every appearance because the singleton instance keeps whichever pane was last
        // active.
        IsLicensePaneActive = true;
    }
}
