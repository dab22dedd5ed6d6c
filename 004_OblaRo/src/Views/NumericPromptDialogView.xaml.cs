/*
 * Numeric prompt dialog whose only behaviour is selecting all of the value field's text shortly
 * after the field gains focus.
 */
using System.Threading.Tasks;
using System.Windows;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class NumericPromptDialogView : NumericPromptDialogViewBase
{
    public NumericPromptDialogView( )
    {
        InitializeComponent( );
    }


    async void ValueField_GotFocus( object sender, RoutedEventArgs e )
    {
        // The selection waits 100 ms instead of running inside the handler; async void is required
        // for an event handler, so no caller awaits this.
        await Task.Delay( 100 );
        ValueField.SelectAll( );
    }

}

public abstract class NumericPromptDialogViewBase : DialogViewBase<INumericPromptDialogViewModel>
{
    protected NumericPromptDialogViewBase( ) { }
}
