using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class CasePreferencesView : ScrollingViewBase<ViewModels.Preferences.ICasePreferencesViewModel>
{
    /// <summary>
    /// Loads the XAML with the documents, audiovisuals and deposition video folder boxes.
    /// </summary>
    public CasePreferencesView()
    {
        InitializeComponent();
    }
}
