namespace OblaRo.Views.Designations;

/// <summary>
/// The manage ProSync credits dialog for WPF.
/// </summary>
[ServiceRegistration]
public partial class ManageProSyncCreditsView : ManageProSyncCreditsViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ManageProSyncCreditsView"/> class.
    /// </summary>
    public ManageProSyncCreditsView()
    {
        // InitializeComponent loads the compiled XAML and must run before any named element of the
        // dialog is touched.
        this.InitializeComponent();
    }
}
