using System.Windows;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for EditDepositionOrderView.xaml.
/// </summary>
[ServiceRegistration]
public partial class EditDepositionOrderView : EditDepositionOrderViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditDepositionOrderView"/> class.
    /// </summary>
    public EditDepositionOrderView()
        => InitializeComponent();

    private EditDepositionOrderViewModel? Model => ViewModel as EditDepositionOrderViewModel;

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedDown();

    private void HandleSortByIdClick(object sender, RoutedEventArgs e) => Model?.SortById();

    private void HandleSortByNameClick(object sender, RoutedEventArgs e) => Model?.SortByDeponentName();

    private void HandleSortByDateClick(object sender, RoutedEventArgs e) => Model?.SortByDate();
}

/// <summary>
/// Defines base class for all <see cref="EditDepositionOrderView"/> types.
/// </summary>
public abstract class EditDepositionOrderViewBase : DialogViewBase<IEditDepositionOrderViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditDepositionOrderViewBase"/> class.
    /// </summary>
    protected EditDepositionOrderViewBase()
    {
    }
}
