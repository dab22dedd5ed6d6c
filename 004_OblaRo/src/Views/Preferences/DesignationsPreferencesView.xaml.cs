/*
 * Scrolling designations preferences view whose twelve click handlers each restore one default
 * through the concrete designations view model. Each handler goes through Model, which is null
 * when the injected view model is not that concrete type, so the click is then ignored. None of
 * the returned tasks is awaited; each is passed to HandleFaulted with the View log aspect.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class DesignationsPreferencesView : ScrollingViewBase<ViewModels.Preferences.IDesignationsPreferencesViewModel>
{
    public DesignationsPreferencesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast is repeated on every click, so a view model swapped at run time is picked up
    /// without further wiring.
    /// </summary>
    private ViewModels.Preferences.DesignationsPreferencesViewModel? Model => ViewModel as ViewModels.Preferences.DesignationsPreferencesViewModel;

    /// <summary>
    /// The first five handlers call the model's matching Handle…DefaultClick method.
    /// </summary>
    private void HandleTranscriptViewerSectionDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTranscriptViewerSectionDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleDesignationVideoPlaybackDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDesignationVideoPlaybackDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleDocumentLinksDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDocumentLinksDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleDesignationTextWithVideoDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDesignationTextWithVideoDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleTranscriptTextPublishedAsTextOnlyDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTranscriptTextPublishedAsTextOnlyDefaultClick().HandleFaulted(LogAspect.View);

    /// <summary>
    /// From here on the handler names differ from the called methods: each calls the model's Reset
    /// method for the same setting, for example the unsynched text opacity click calls
    /// ResetUnsynchedTextOpacity.
    /// </summary>
    private void HandleUnsynchedTextOpacityDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetUnsynchedTextOpacity().HandleFaulted(LogAspect.View);

    private void HandleScrollingTextNormalColorsDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextNormalColors().HandleFaulted(LogAspect.View);

    private void HandleScrollingTextEmphasizedColorsDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextEmphasizedColors().HandleFaulted(LogAspect.View);

    private void HandleScrollingTextLineSpacingDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextLineSpacing().HandleFaulted(LogAspect.View);

    private void HandleScrollingTextLineCountDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextLineCount().HandleFaulted(LogAspect.View);

    private void HandleScrollingTextEmphasizedLineCountDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextEmphasizedLineCount().HandleFaulted(LogAspect.View);

    private void HandleTranscriptTextNormalColorsDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetTranscriptTextNormalColors().HandleFaulted(LogAspect.View);
}
