using static OblaRo.Globals;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Logging;
using OblaRo.ViewModels;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows;

namespace OblaRo.Views;

[ServiceRegistration]
[WindowPresentation(Modal = true)]
public partial class SplashScreenView : SplashScreenViewBase
{
    static readonly TimeSpan LoadingFadeDuration = TimeSpan.FromMilliseconds(400);

    public SplashScreenView()
    {
        // A zero caption height leaves no system drag strip. It is applied only on the Microsoft
        // WPF runtime.
        if (Platform.Runtime.IsMicrosoftWpf)
        {
            WindowChrome chrome = new WindowChrome { CaptionHeight = 0 };
            WindowChrome.SetWindowChrome(this, chrome);
        }

        IsAutoScaleEnabled = false;

        InitializeComponent();
        DataContextChanged += HandleDataContextChanged;
    }

    /// <summary>
    /// Responds to the data context getting set once the view model binds
    /// by removing the loading layer, fading it out when the window is
    /// already loaded.
    /// </summary>
    /// <param name="sender">
    /// The originating object.
    /// </param>
    /// <param name="e">
    /// The event data.
    /// </param>
    private void HandleDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e
    )
    {
        // A cleared context is ignored, and the handler stays attached until a non-null context
        // arrives.
        if (e.NewValue is null)
        {
            return;
        }

        // Detached so that the loading layer is removed only once.
        DataContextChanged -= HandleDataContextChanged;

        // Before the window loads, nothing is visible yet, so the layer is dropped at once without
        // fading.
        if (!IsLoaded)
        {
            RemoveLoadingLayer();
            return;
        }

        // ContextIdle priority holds the fade until pending layout and render work has run.
        Dispatcher.BeginInvoke(
            DispatcherPriority.ContextIdle,
            FadeOutLoadingLayer
        );
    }

    /// <summary>
    /// Fades the loading layer out over <see cref="LoadingFadeDuration"/>,
    /// then removes it once the animation completes.
    /// </summary>
    private void FadeOutLoadingLayer()
    {
        DoubleAnimation fadeOut =
            new DoubleAnimation(1, 0, LoadingFadeDuration)
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

        fadeOut.Completed += (_, _) => RemoveLoadingLayer();

        PART_Loading.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Stops any running fade on the loading layer, collapses it and
    /// clears its template.
    /// </summary>
    private void RemoveLoadingLayer()
    {
        // Passing null stops any running fade, so its Completed handler cannot act on a layer that
        // is already removed.
        PART_Loading.BeginAnimation(OpacityProperty, null);
        PART_Loading.Visibility = Visibility.Collapsed;
        PART_Loading.Template = null;
    }

    private SplashScreenViewModelBase? Model => ViewModel as SplashScreenViewModelBase;

    private void HandleBrowseForCaseFolderClick(object sender, RoutedEventArgs e) => ViewModel?.BrowseForCaseFolder().HandleFaulted(LogAspect.View);

    private void HandleCreateCaseClick(object sender, RoutedEventArgs e) => Model?.CreateCase().HandleFaulted(LogAspect.View);

    private void HandleNewCaseClick(object sender, RoutedEventArgs e) => Model?.ShowNewCaseView().HandleFaulted(LogAspect.View);

    private void HandleSupportClick(object sender, RoutedEventArgs e) => Model?.ShowSupportPane();

    private void HandleSupportSiteClick(object sender, RoutedEventArgs e) => Model?.OpenSupportSite().HandleFaulted(LogAspect.View);

    private void HandleTrainingSiteClick(object sender, RoutedEventArgs e) => Model?.OpenTrainingSite().HandleFaulted(LogAspect.View);

    private void HandleCloseShowcasePlayerClick(object sender, RoutedEventArgs e) => Model?.CloseShowcasePlayer();

    /// <summary>
    /// Gets or sets whether the splash is shown as the app's startup window.
    /// When set, <see cref="OnContentRendered"/> skips the topmost toggle
    /// that otherwise brings the window to the front.
    /// </summary>
    public bool IsStartupWindow { get; set; }

    /// <inheritdoc />
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        Activate();

        if (IsStartupWindow)
        {
            return;
        }

        // Switching Topmost on and off brings the window to the front without leaving it always on
        // top.
        Topmost = true;
        Topmost = false;
    }
}
