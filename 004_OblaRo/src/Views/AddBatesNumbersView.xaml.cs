using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The dialog that assigns Bates numbers to records, starting from a first number.
/// </summary>
[ServiceRegistration]
public partial class AddBatesNumbersView : AddBatesNumbersViewBase
{
    public AddBatesNumbersView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class AddBatesNumbersViewBase : DialogViewBase<IAddBatesNumbersViewModel>
{
    protected AddBatesNumbersViewBase() { }
}
