/*
 * Holds the message and detail text for an error window that is its own DataContext, so its XAML
 * can bind to these properties. Each setter raises PropertyChanged so bound views refresh, and the
 * copy handler puts the detail text on the clipboard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Controls;

public partial class SimpleErrorDialog : System.Windows.Window, INotifyPropertyChanged
{
    private string _message;
    private string _detail;

    public SimpleErrorDialog()
    {
        InitializeComponent();
        DataContext = this;
    }

    public string Detail
    {
        get => _detail;
        set
        {
            _detail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
        }
    }

    private void HandleCopyToClipboardClick(object sender, RoutedEventArgs e)
    {
        // A null Detail becomes an empty string, so the clipboard call always gets a value.
        Clipboard.SetDataObject(Detail ?? string.Empty);
    }
}
