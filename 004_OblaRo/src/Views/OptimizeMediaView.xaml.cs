/*
 * Optimize-media dialog with a single handler for unchecking the re-encode option, which affects
 * only audiovisual optimizer parameters.
 */
using System.Windows;
using OblaRo.Media;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class OptimizeMediaView : OptimizeMediaViewBase
{
    public OptimizeMediaView( )
    {
        InitializeComponent( );
    }

    void Reencode_Unchecked( object sender, RoutedEventArgs e )
    {
        // Unchecking only ever sets OffsetEditLists to true; other parameter types and a null view
        // model are left unchanged, and re-checking does not reset the flag here.
        if ( ViewModel?.OptimizerParameters is AudiovisualOptimizerParameters ae )
            ae.OffsetEditLists = true;
    }
}

public class OptimizeMediaViewBase : DialogViewBase<IOptimizeMediaViewModel>
{
    public OptimizeMediaViewBase( ) { }
}
