using System.Windows.Controls;

namespace OblaRo.Views.Preferences;

public partial class FilesAndMediaPreferencesPane : UserControl
{
    public FilesAndMediaPreferencesPane()
    {
        // Loads the named labels for files, media, temporary files and the preferences file; this
        // pane has no code-behind logic of its own.
        InitializeComponent();
    }
}
