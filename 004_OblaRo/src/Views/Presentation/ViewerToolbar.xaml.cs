/*
 * Viewer toolbar code-behind whose only logic keeps slider keyboard focus from leaving an
 * enclosing context menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;

namespace OblaRo.Views.Presentation;

public partial class ViewerToolbar : Grid
{
    #region Constructors

    public ViewerToolbar()
    {
        InitializeComponent();
    }

    #endregion
    #region Methods

    private void HandleSliderPreviewLostKeyboardFocus(object source, KeyboardFocusChangedEventArgs eventArgs)
    {
        var sourceContextMenu = source as ContextMenu ?? (source as FrameworkElement)?.FindVisualAncestor<ContextMenu>();
        if (sourceContextMenu?.IsKeyboardFocusWithin == true)
        {
            // Handling the preview event cancels the focus change while the menu still holds
            // keyboard focus.
            eventArgs.Handled = true;
        }
    }

    #endregion
}
