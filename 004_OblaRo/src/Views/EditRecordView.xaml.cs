using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The dialog that edits a record's ID, name and Bates number, and a transcript's or timeline
/// scene's details.
/// </summary>
[ServiceRegistration]
public partial class EditRecordView : EditRecordViewBase
{
    public EditRecordView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class EditRecordViewBase : DialogViewBase<IEditRecordViewModel>
{
    protected EditRecordViewBase() { }
}
