/*
 * Keeps the Edit menu's Undo, Redo, Cut, Copy and Paste items aimed at the element the user last
 * worked in, rather than at the menu itself. On load it listens on the whole window for focus
 * changes and weakly remembers the last element that EditMenuCommandTarget.IsTrackable accepts.
 * When the Edit submenu opens, or focus moves to an untrackable element while it is open,
 * ApplyEditCommandTargets combines that element with the hotkey-focused view and points every item
 * at the result. Closing restores the Undo/Redo headers and clears the targets, and OnUnloaded
 * detaches the window handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class MenuView : ViewBase<IMenuViewModel>
{
    /// <summary>
    /// Weak, so the menu does not keep a removed control alive; TryGetTarget then yields null.
    /// </summary>
    WeakReference<DependencyObject> _lastKeyboardFocus;
    Window _window;

    public MenuView( )
    {
        InitializeComponent( );
    }

    public override void OnLoaded( )
    {
        _window = Window.GetWindow( this );
        // handledEventsToo lets focus moves that a control already marked handled still update the
        // tracked element.
        _window?.AddHandler(
            Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler( HandleGotKeyboardFocus ),
            handledEventsToo: true
        );
    }

    public override void OnUnloaded( )
    {
        // A new delegate instance removes the earlier one, because delegates compare equal when
        // the target and method match.
        _window?.RemoveHandler(
            Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler( HandleGotKeyboardFocus )
        );
        _window = null;
    }

    void HandleOpenLogFileLocationClick( object sender, RoutedEventArgs e ) => ( ViewModel as MenuViewModel )?.OpenLogFileLocation( );

    MenuItem[] EditCommandItems => [ EditUndo, EditRedo, EditCut, EditCopy, EditPaste ];

    void HandleGotKeyboardFocus( object sender, KeyboardFocusChangedEventArgs e )
    {
        if ( e.NewFocus is not DependencyObject target )
            return;

        if ( EditMenuCommandTarget.IsTrackable( target ) )
            _lastKeyboardFocus = new WeakReference<DependencyObject>( target );
        else if ( EditMenu.IsSubmenuOpen )
            ApplyEditCommandTargets( );
    }

    void HandleEditMenuOpened( object sender, RoutedEventArgs e )
    {
        // The OriginalSource check ignores Opened and Closed events that bubble up from nested
        // submenus.
        if ( e.OriginalSource == sender )
            ApplyEditCommandTargets( );
    }

    void HandleEditMenuClosed( object sender, RoutedEventArgs e )
    {
        if ( e.OriginalSource != sender )
            return;

        // UpdateTarget re-reads the bound header, replacing the plain "Undo"/"Redo" text that
        // SetCurrentValue set while the menu was open.
        BindingOperations
            .GetBindingExpressionBase( EditUndo, HeaderedItemsControl.HeaderProperty )
            ?.UpdateTarget( );
        BindingOperations
            .GetBindingExpressionBase( EditRedo, HeaderedItemsControl.HeaderProperty )
            ?.UpdateTarget( );
        EditMenuCommandTarget.ClearAfterClick( EditMenu, EditCommandItems );
    }

    void ApplyEditCommandTargets( )
    {
        DependencyObject lastLocalFocus = null;
        _lastKeyboardFocus?.TryGetTarget( out lastLocalFocus );
        DependencyObject hotkeyFocus = ( ViewModel as IViewModel )
            ?.NavigationService.HotkeyFocusedViewModel?.PlatformView as DependencyObject;
        // Resolve picks the final target from the remembered local element and the hotkey view;
        // either may be null.
        IInputElement commandTarget = EditMenuCommandTarget.Resolve( lastLocalFocus, hotkeyFocus );

        foreach ( MenuItem item in EditCommandItems )
            item.CommandTarget = commandTarget;

        // For text editors the bound headers are temporarily overridden; SetCurrentValue keeps the
        // bindings for the refresh on close.
        if ( EditMenuCommandTarget.IsTextEditor( commandTarget ) )
        {
            EditUndo.SetCurrentValue( HeaderedItemsControl.HeaderProperty, "Undo" );
            EditRedo.SetCurrentValue( HeaderedItemsControl.HeaderProperty, "Redo" );
        }

        // Forces CanExecute to be queried again so that each item's enabled state follows the new
        // target.
        CommandManager.InvalidateRequerySuggested( );
    }
}
