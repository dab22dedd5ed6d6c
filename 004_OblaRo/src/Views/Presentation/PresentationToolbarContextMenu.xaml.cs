/*
 * Toolbar context menu whose public handler cancels a slider's loss of keyboard focus while focus
 * stays inside the menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;

namespace OblaRo.Views.Presentation;

public partial class PresentationToolbarContextMenu : ContextMenu
{
    #region Constructors

    public PresentationToolbarContextMenu()
    {
        InitializeComponent();
    }

    #endregion
    #region Methods

    public void HandleSliderPreviewLostKeyboardFocus(FrameworkElement source, KeyboardFocusChangedEventArgs eventArgs)
    {
        // Uses the source if it is itself the menu; otherwise searches up the visual tree for the
        // enclosing menu.
        var sourceContextMenu = source as ContextMenu ?? source.FindVisualAncestor<ContextMenu>();
        if (sourceContextMenu?.IsKeyboardFocusWithin == true)
        {
            eventArgs.Handled = true;
        }
    }

    #endregion
}
