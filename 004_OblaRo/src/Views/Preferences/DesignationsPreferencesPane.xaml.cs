/*
 * Code-behind for the designations preferences pane. Each reset button forwards to a method on the
 * designations view model, which is found through the PreferencesViewModel in DataContext. Each
 * result is passed to HandleFaulted under the View log aspect. When DataContext or
 * DesignationsModel is not of the expected type, Model is null and the click does nothing. Color
 * buttons skip the view model and hand the clicked button to PreferencesColorButton.ChooseColor.
 */
namespace OblaRo.Views.Preferences
{
    using System.Windows;
    using System.Windows.Controls;
    using OblaRo.Extensions;
    using OblaRo.Logging;
    using OblaRo.ViewModels.Preferences;

    /// <summary>
    /// Designation Preferences Pane.
    /// </summary>
    public partial class DesignationsPreferencesPane : UserControl
    {
        //-----------------------------------------------------
        //
        //  Construction
        //
        //-----------------------------------------------------

        #region construction

        /// <summary>
        /// Initializes a new instance of the <see cref="DesignationsPreferencesPane"/> class.
        /// </summary>
        public DesignationsPreferencesPane()
        {
            this.InitializeComponent();
        }

        #endregion

        /// <summary>
        /// This is looked up again on every access, so handlers always use the current DataContext
        /// and never keep a stale model.
        /// </summary>
        private DesignationsPreferencesViewModel? Model => (DataContext as PreferencesViewModel)?.DesignationsModel as DesignationsPreferencesViewModel;

        /// <summary>
        /// Some handlers call a method whose name matches the handler, while the scrolling-text
        /// ones call Reset methods. Either way the call chain is skipped when Model is null.
        /// </summary>
        private void HandleDocumentLinksDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDocumentLinksDefaultClick().HandleFaulted(LogAspect.View);

        /// <summary>
        /// Line count and emphasized line count have separate resets, so each restores only its own
        /// value.
        /// </summary>
        private void HandleScrollingTextLineCountDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextLineCount().HandleFaulted(LogAspect.View);

        private void HandleScrollingTextEmphasizedLineCountDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextEmphasizedLineCount().HandleFaulted(LogAspect.View);

        private void HandleScrollingTextNormalColorsDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextNormalColors().HandleFaulted(LogAspect.View);

        private void HandleScrollingTextEmphasizedColorsDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextEmphasizedColors().HandleFaulted(LogAspect.View);

        private void HandleScrollingTextLineSpacingDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetScrollingTextLineSpacing().HandleFaulted(LogAspect.View);

        private void HandleDesignationTextWithVideoDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleDesignationTextWithVideoDefaultClick().HandleFaulted(LogAspect.View);

        private void HandleScrollingTextDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleScrollingTextDefaultClick().HandleFaulted(LogAspect.View);

        private void HandleScrollingTextStyleDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleScrollingTextStyleDefaultClick().HandleFaulted(LogAspect.View);

        private void HandleSmoothScrollingDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleSmoothScrollingDefaultClick().HandleFaulted(LogAspect.View);

        /// <summary>
        /// This is the same color handler as in the advanced pane: the clicked button is the sender
        /// passed to ChooseColor.
        /// </summary>
        private void HandleColorClick(object sender, RoutedEventArgs e) => PreferencesColorButton.ChooseColor(sender).HandleFaulted(LogAspect.View);
    }
}
