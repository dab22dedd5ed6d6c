/*
 * A dialog view that selects all of the value field's text 100 ms after the field gets focus.
 */
using OblaRo.Graphics;
using System.Windows.Media.Animation;
using System.Windows;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class TextPromptDialogView : TextPromptDialogViewBase
{
    public TextPromptDialogView()
    {
        InitializeComponent();
    }

    private async void ValueField_GotFocus(
        object sender,
        RoutedEventArgs e
    )
    {
        // The handler gives control back at this await, so the selection runs after the focus
        // handling completes.
        await Task.Delay(100);
        ValueField.SelectAll();
    }
}
