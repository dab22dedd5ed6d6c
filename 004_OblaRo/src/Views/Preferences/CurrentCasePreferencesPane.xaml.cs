namespace OblaRo.Views.Preferences
{
    using System.Windows.Controls;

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
            // InitializeComponent creates the case path labels and the three folder text boxes;
            // DocumentsTextBox, AudiovisualsTextBox and SynchedVideosTextBox are null before this
            // call returns.
            this.InitializeComponent();
        }

        #endregion
    }
}
