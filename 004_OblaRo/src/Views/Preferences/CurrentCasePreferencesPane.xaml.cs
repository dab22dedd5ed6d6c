/*
 * Code-behind for the current-case preferences pane. It forwards button clicks to the case
 * preferences view model found through the PreferencesViewModel in DataContext, and a click does
 * nothing when that model cannot be found.
 */
namespace OblaRo.Views.Preferences
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using OblaRo.Extensions;
    using OblaRo.Logging;
    using OblaRo.ViewModels.Preferences;

    /// <summary>
    /// Case Preferences Pane.
    /// </summary>
    public partial class CurrentCasePreferencesPane : UserControl
    {
        //-----------------------------------------------------
        //
        //  Construction
        //
        //-----------------------------------------------------

        #region construction

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrentCasePreferencesPane" /> class.
        /// </summary>
        public CurrentCasePreferencesPane()
        {
            this.InitializeComponent();
        }

        #endregion

        /// <summary>
        /// This is looked up again on each access and is null when DataContext or CaseModel is not
        /// of the expected type.
        /// </summary>
        private CasePreferencesViewModel? Model => (DataContext as PreferencesViewModel)?.CaseModel as CasePreferencesViewModel;

        /// <summary>
        /// The button's Tag must be a string naming a CaseFolder member. The cast throws for any
        /// other Tag, and Enum.Parse throws when no member matches. Neither runs when Model is
        /// null, because the null-conditional skips the arguments.
        /// </summary>
        private void HandleResetFolderPathClick(object sender, RoutedEventArgs e) => Model?.ResetFolderPath(Enum.Parse<CaseFolder>((string)((FrameworkElement)sender).Tag));

        /// <summary>
        /// The export result goes to HandleFaulted under the View log aspect.
        /// </summary>
        private void HandleExportCaseLogToFileClick(object sender, RoutedEventArgs e) => Model?.ExportCaseLogToFile().HandleFaulted(LogAspect.View);
    }
}
