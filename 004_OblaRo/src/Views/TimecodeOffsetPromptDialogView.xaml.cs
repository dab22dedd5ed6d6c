/*
 * Dialog view for entering a timecode offset. Whenever its value field gains focus, it waits
 * briefly and then selects all of the field's text, so typing replaces the current value.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class TimecodeOffsetPromptDialogView : TimecodeOffsetPromptDialogViewBase
{
    public TimecodeOffsetPromptDialogView()
    {
        InitializeComponent();
    }

    private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
    {
        // Delay so that the focus transiently shifts before the selection occurs
        await Task.Delay(100);

        ValueField.SelectAll();
    }
}

public abstract class TimecodeOffsetPromptDialogViewBase : DialogViewBase<ITimecodeOffsetPromptDialogViewModel>;
