using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class AudiovisualPreferencesView : ScrollingViewBase<ViewModels.Preferences.IAudiovisualPreferencesViewModel>
{
    /// <summary>
    /// Loads the XAML whose advanced group holds playback, encoding and probe paths.
    /// </summary>
    public AudiovisualPreferencesView()
    {
        InitializeComponent();
    }
}
