/*
 * Scrolling audiovisual preferences view whose one click handler asks the concrete view model to
 * restore the playback default and passes the returned task to HandleFaulted with the View log
 * aspect.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class AudiovisualPreferencesView : ScrollingViewBase<ViewModels.Preferences.IAudiovisualPreferencesViewModel>
{
    public AudiovisualPreferencesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the injected view model is not this concrete type, so the click then does nothing.
    /// </summary>
    private ViewModels.Preferences.AudiovisualPreferencesViewModel? Model => ViewModel as ViewModels.Preferences.AudiovisualPreferencesViewModel;

    private void HandlePlaybackDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePlaybackDefaultClick().HandleFaulted(LogAspect.View);
}
