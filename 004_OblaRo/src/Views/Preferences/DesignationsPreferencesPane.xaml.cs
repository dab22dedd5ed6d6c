namespace OblaRo.Views.Preferences
{
    using System.Windows.Controls;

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
            // InitializeComponent builds the designation labels and cb_DesVidTextContinuous from
            // the XAML; code that reads or fills those named elements must run after this call.
            this.InitializeComponent();
        }

        #endregion
    }
}
