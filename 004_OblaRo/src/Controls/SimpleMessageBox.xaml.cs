/*
 * Holds the single Message for a message window that is its own DataContext; each set raises
 * PropertyChanged so bindings to Message update.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Controls.Images;

namespace OblaRo.Controls;

public partial class SimpleMessageBox : System.Windows.Window, INotifyPropertyChanged
{
    private string _message;

    public SimpleMessageBox()
    {
        InitializeComponent();
        DataContext = this;
    }

    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
