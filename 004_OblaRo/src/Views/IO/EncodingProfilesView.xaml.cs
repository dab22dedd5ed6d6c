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
        // Loads the XAML content and wires its Click handlers; the named labels stay null until
        // this runs.
        InitializeComponent();
    }
}

/// <summary>
/// Base class for the <see cref="EncodingProfilesView"/> class.
/// </summary>
public abstract class EncodingProfilesViewBase : DialogViewBase<IEncodingProfilesViewModel>
{
}
