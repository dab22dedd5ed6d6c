namespace OblaRo.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ShowcaseVideoPlayer.xaml.
    /// </summary>
    public partial class ShowcaseVideoPlayer : UserControl
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShowcaseVideoPlayer" /> class.
        /// </summary>
        public ShowcaseVideoPlayer()
        {
            // Loads the layout from ShowcaseVideoPlayer.xaml; without this call the control has no
            // visual content from its markup.
            InitializeComponent();
        }

        #endregion
    }
}
