namespace OblaRo.Views.Preferences
{
    using System.Windows.Controls;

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
            // InitializeComponent loads the XAML and assigns the named fields such as
            // txt_FramesPerSecond and cb_UIHwAccel; they stay null until this call, so any setup
            // that touches them must follow it.
            this.InitializeComponent();
        }

        #endregion
    }
}
