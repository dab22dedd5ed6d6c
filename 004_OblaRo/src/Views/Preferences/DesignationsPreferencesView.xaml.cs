using System.Diagnostics.CodeAnalysis;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class DesignationsPreferencesView : ScrollingViewBase<ViewModels.Preferences.IDesignationsPreferencesViewModel>
{
    /// <summary>
    /// Loads the XAML for both designation text layouts plus the media preload options.
    /// </summary>
    public DesignationsPreferencesView()
    {
        InitializeComponent();
    }

    private ViewModels.Preferences.DesignationsPreferencesViewModel? Model => ViewModel as ViewModels.Preferences.DesignationsPreferencesViewModel;

    private void HandleTranscriptViewerSectionDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTranscriptViewerSectionDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleDesignationVideoPlaybackDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDesignationVideoPlaybackDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleDocumentLinksDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDocumentLinksDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleDesignationTextWithVideoDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDesignationTextWithVideoDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleTranscriptTextPublishedAsTextOnlyDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTranscriptTextPublishedAsTextOnlyDefaultClick().HandleFaulted(LogAspect.View);
}
