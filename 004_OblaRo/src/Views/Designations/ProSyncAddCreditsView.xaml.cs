using System.Windows.Controls;

namespace OblaRo.Views.Designations;

/// <summary>
/// The add ProSync credits view for WPF.
/// </summary>
public partial class ProSyncAddCreditsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProSyncAddCreditsView"/> class.
    /// </summary>
    public ProSyncAddCreditsView()
    {
        // InitializeComponent loads the compiled XAML and must run before any named element of
        // this view is touched.
        this.InitializeComponent();
    }
}
