using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The dialog that adds a clip, designation or media record to a media tree item, or saves the one it edits.
/// </summary>
[ServiceRegistration]
public partial class AddMediaRecordView : AddMediaRecordViewBase
{
    public AddMediaRecordView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class AddMediaRecordViewBase : DialogViewBase<IAddMediaRecordViewModel>
{
    protected AddMediaRecordViewBase() { }
}
