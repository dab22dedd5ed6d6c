using System.Windows;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for EditHighlightersView.xaml.
/// </summary>
[ServiceRegistration]
public partial class EditHighlightersView : EditHighlightersViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditHighlightersView"/> class.
    /// </summary>
    public EditHighlightersView()
        => InitializeComponent();

    private EditHighlightersViewModel? Model => ViewModel as EditHighlightersViewModel;

    private void HandleAddClick(object sender, RoutedEventArgs e) => Model?.AddHighlighter();

    private void HandleRemoveClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedHighlighter();

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedDown();

    private void HandleDefaultsClick(object sender, RoutedEventArgs e) => Model?.SetDefaultHighlighters();
}

/// <summary>
/// Defines base class for all <see cref="EditHighlightersView"/> types.
/// </summary>
public abstract class EditHighlightersViewBase : DialogViewBase<IEditHighlightersViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EditHighlightersViewBase"/> class.
    /// </summary>
    protected EditHighlightersViewBase()
    {
    }
}
