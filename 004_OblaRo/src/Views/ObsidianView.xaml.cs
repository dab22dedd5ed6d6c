using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class ObsidianView : ObsidianViewBase
{
    public ObsidianView( )
    {
        InitializeComponent( );
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class ObsidianViewBase : DialogViewBase<IObsidianViewModel>
{
    protected ObsidianViewBase( ) { }
}
