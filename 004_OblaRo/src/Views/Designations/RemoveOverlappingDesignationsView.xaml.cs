/*
 * Code-behind for the overlap-removal dialog. Its three buttons either move the selected
 * highlighter up or down in priority or reset the priority order. Each button works only through
 * the concrete RemoveDesignationOverlapsViewModel and does nothing when ViewModel is of another
 * type.
 */
namespace OblaRo.Views.Designations;

using System.Windows;
using ViewModels.Designations;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class RemoveDesignationOverlapsView : RemoveDesignationOverlapsViewBase
{
    #region Construction

    public RemoveDesignationOverlapsView() => InitializeComponent();

    #endregion

    private RemoveDesignationOverlapsViewModel? Model => ViewModel as RemoveDesignationOverlapsViewModel;

    private void HandleMoveSelectedHighlighterUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedHighlighterUp();

    private void HandleMoveSelectedHighlighterDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedHighlighterDown();

    private void HandleResetHighlighterPriorityClick(object sender, RoutedEventArgs e) => Model?.ResetHighlighterPriority();
}
