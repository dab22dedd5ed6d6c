/*
 * Forwards the encoding profile editor's button clicks to the view model. Remove and
 * ResetToDefaultProfiles are not awaited: their results go to HandleFaulted tagged with the View
 * log aspect, and the click handlers return at once.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.IO;

namespace OblaRo.Views.IO;

/// <summary>
/// Represents the view backing an encoding preset editor.
/// </summary>
[ServiceRegistration]
public partial class EncodingProfilesView : EncodingProfilesViewBase
{
    public EncodingProfilesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when ViewModel is unset or is some other IEncodingProfilesViewModel implementation. The
    /// handlers then do nothing, because the null-conditional skips both the call and
    /// HandleFaulted.
    /// </summary>
    private EncodingProfilesViewModel? Model => ViewModel as EncodingProfilesViewModel;

    private void HandleAddProfileClick(object sender, RoutedEventArgs e) => Model?.AddProfile();

    private void HandleDuplicateSelectedClick(object sender, RoutedEventArgs e) => Model?.DuplicateSelected();

    private void HandleMoveSelectedUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedUp();

    private void HandleMoveSelectedDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedDown();

    private void HandleRemoveClick(object sender, RoutedEventArgs e) => Model?.Remove().HandleFaulted(LogAspect.View);

    private void HandleResetToDefaultProfilesClick(object sender, RoutedEventArgs e) => Model?.ResetToDefaultProfiles().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Base class for the <see cref="EncodingProfilesView"/> class.
/// </summary>
public abstract class EncodingProfilesViewBase : DialogViewBase<IEncodingProfilesViewModel>
{
}
