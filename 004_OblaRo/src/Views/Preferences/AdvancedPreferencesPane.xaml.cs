/*
 * Code-behind for the advanced preferences pane. It turns button clicks into calls on sub-models
 * of the PreferencesViewModel found in DataContext, and it keeps experimental feature check boxes
 * in step with the General model's feature-flag string. Nothing is cached. Each handler looks up
 * its model again when it runs. If DataContext is not a PreferencesViewModel, or the needed
 * sub-model is not of the expected type, the click does nothing.
 */
namespace OblaRo.Views.Preferences
{
    using System.Windows;
    using System.Windows.Controls;
    using OblaRo.Extensions;
    using OblaRo.Logging;
    using OblaRo.ViewModels.Preferences;

    /// <summary>
    /// Advanced Preferences Pane.
    /// </summary>
    public partial class AdvancedPreferencesPane : UserControl
    {
        //-----------------------------------------------------
        //
        //  Construction
        //
        //-----------------------------------------------------

        #region construction

        /// <summary>
        /// Initializes a new instance of the <see cref="AdvancedPreferencesPane" /> class.
        /// </summary>
        public AdvancedPreferencesPane()
        {
            this.InitializeComponent();
        }

        #endregion

        /// <summary>
        /// This is looked up again on every access, so a new DataContext takes effect at once. It
        /// yields null when any step of the cast chain fails.
        /// </summary>
        private PresentationPreferencesViewModel? PresentationModel => (DataContext as PreferencesViewModel)?.PresentationModel as PresentationPreferencesViewModel;

        /// <summary>
        /// Each reset handler below forwards to the presentation model method of the same name.
        /// With a null model the null-conditional makes the click a no-op.
        /// </summary>
        private void HandlePresentationUndoHistoryDefaultClick(object sender, RoutedEventArgs e) => PresentationModel?.HandlePresentationUndoHistoryDefaultClick();

        private void HandlePresentationMaxVerticalResolutionDefaultClick(object sender, RoutedEventArgs e) => PresentationModel?.HandlePresentationMaxVerticalResolutionDefaultClick();

        private void HandleCaptureVerticalResolutionDefaultClick(object sender, RoutedEventArgs e) => PresentationModel?.HandleCaptureVerticalResolutionDefaultClick();

        private void HandleMediaMaxPixelCountDefaultClick(object sender, RoutedEventArgs e) => PresentationModel?.HandleMediaMaxPixelCountDefaultClick();

        private void HandlePresentationBorderDefaultClick(object sender, RoutedEventArgs e) => PresentationModel?.HandlePresentationBorderDefaultClick();

        private void HandleFramesPerSecondDefaultClick(object sender, RoutedEventArgs e) => PresentationModel?.HandleFramesPerSecondDefaultClick();

        private void HandleRenderQualityDefaultClick(object sender, RoutedEventArgs e) => PresentationModel?.HandleRenderQualityDefaultClick();

        /// <summary>
        /// The diagnostics model is found inline. Its result goes to HandleFaulted under the View
        /// log aspect. When the model is null, the whole chain is skipped, HandleFaulted included.
        /// </summary>
        private void HandleLogFileMaxSizeDefaultClick(object sender, RoutedEventArgs e)
            => ((DataContext as PreferencesViewModel)?.DiagnosticsModel as DiagnosticsPreferencesViewModel)?.SetLogFileMaxSizeDefault().HandleFaulted(LogAspect.View);

        private void HandleOpenLogFileLocationClick(object sender, RoutedEventArgs e)
            => ((DataContext as PreferencesViewModel)?.DiagnosticsModel as DiagnosticsPreferencesViewModel)?.HandleOpenLogFileLocationClick().HandleFaulted(LogAspect.View);

        /// <summary>
        /// The clicked button itself is handed to ChooseColor, so no view model is looked up here.
        /// </summary>
        private void HandleColorClick(object sender, RoutedEventArgs e) => PreferencesColorButton.ChooseColor(sender).HandleFaulted(LogAspect.View);

        /// <summary>
        /// An experimental check box (its Tag the flag) shows whether the General feature flags hold its flag when it
        /// loads, and adds or removes the flag when clicked.
        /// </summary>
        private void HandleFeatureFlagCheckBox(object sender, RoutedEventArgs e)
        {
            // The handler leaves at once unless the sender is a CheckBox whose Tag is a string and
            // a General model of the expected type exists.
            if (sender is not CheckBox { Tag: string flag } box || (DataContext as PreferencesViewModel)?.GeneralModel is not GeneralPreferencesViewModel general)
                return;

            // A null flag string counts as empty. The string is split on commas, semicolons and
            // spaces, and empty pieces are dropped, so "A; b ,C" becomes [A, b, C].
            var flags = (general.FeatureFlags ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).ToList();
            // Every case-insensitive match is removed, so duplicates go too. With flag "B" and the
            // list above, "b" is removed, held is true and flags is [A, C].
            var held = flags.RemoveAll(f => f.Equals(flag, StringComparison.OrdinalIgnoreCase)) > 0;
            // On Loaded the box only shows the current state and nothing is written back. On a
            // click the string is rebuilt: checked gives "A, C, B", unchecked gives "A, C". Either
            // way separators become ", " and the flag takes the Tag's casing.
            if (e.RoutedEvent == LoadedEvent)
                box.IsChecked = held;
            else
                general.FeatureFlags = string.Join(", ", box.IsChecked == true ? flags.Append(flag) : flags);
        }
    }
}
