/*
 * Code-behind for the presentation's contextual menu. It fills the blend-mode submenu with one
 * item for each BlendMode and passes clicks on blend-mode, colour, effect and point items to the
 * view model. The playback-speed slider is loaded from the model's speed, and changes to it are
 * written back rounded down to two decimals. When the menu closes, the model is told only after
 * the dispatcher goes idle, and only if the menu has not reopened by then.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.ViewModels.Presentation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Action = System.Action;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Views.Presentation;

[ServiceRegistration(CreationPolicy.Transient)]
public partial class PresentationContextualMenuView : ContextualMenuViewBase<IPresentationContextualMenuViewModel>
{
    #region Constructors

    public PresentationContextualMenuView()
    {
        InitializeComponent();

        // One item a blend mode, captioned with its name.
        foreach (var mode in Enum.GetValues<BlendMode>())
        {
            // Tag holds the enum value itself, which HandleBlendModeClick reads back from the
            // clicked element.
            BlendModeMenu.Items.Add(new MenuItem { Header = mode.ToString(), Tag = mode });
        }

        Closed += HandleClosed;
    }

    #endregion
    #region Methods

    private void HandleClosed(object sender, RoutedEventArgs e)
    {
        // Deferring to ApplicationIdle lets pending work, such as a reopen, run first, and IsOpen
        // is checked again at that point, so a close followed by a quick reopen never reports
        // MenuClosed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(() =>
        {
            if (!IsOpen)
            {
                ViewModel?.MenuClosed();
            }
        }));
    }
    private void HandleSliderPreviewLostKeyboardFocus(object source, KeyboardFocusChangedEventArgs eventArgs)
    {
        // The source may be the menu itself or an element inside it, in which case the visual tree
        // is searched upward for the menu.
        var sourceContextMenu = source as ContextMenu ?? (source as FrameworkElement)?.FindVisualAncestor<ContextMenu>();
        if (sourceContextMenu?.IsKeyboardFocusWithin == true)
        {
            // Marking the preview event handled cancels the focus change, so the slider keeps
            // focus while the menu holds keyboard focus.
            eventArgs.Handled = true;
        }
    }
    private void HandleForwardPlaybackSpeedChanged(object sender, RoutedPropertyChangedEventArgs<Double> e)
    {
        if (DataContext is not PresentationContextualMenuViewModel vm)
        {
            return;
        }

        // Floor to two decimals, for example 1.237 becomes 123.7, then 123, then 1.23; negative
        // values move away from zero.
        var rate = (Single)Math.Floor(e.NewValue * 100) / 100f;
        vm.PlaybackSpeed = rate;
    }
    private void HandlePlaybackSpeedSliderLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PresentationContextualMenuViewModel vm)
        {
            return;
        }

        var slider = (Slider)sender;
        // Seeds the slider from the model, so it opens at the current speed rather than at its
        // XAML default.
        slider.Value = vm.PlaybackSpeed;
    }

    /// <summary>
    /// Null when the DataContext is not the concrete view model, which makes each click handler
    /// below a no-op.
    /// </summary>
    private PresentationContextualMenuViewModel? Model => DataContext as PresentationContextualMenuViewModel;

    /// <summary>A click on a blend mode's item bubbles here; the item carries its mode.</summary>
    private void HandleBlendModeClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is FrameworkElement { Tag: BlendMode mode })
        {
            Model?.SetBlendMode(mode);
        }
    }

    /// <summary>A click on a colour's item bubbles here; the item's data is the colour.</summary>
    private void HandleColorClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no model or when the clicked element's data is not a Color.
        if (Model is { } model && e.OriginalSource is FrameworkElement { DataContext: Color color })
        {
            model.ActiveColor = color;
        }
    }

    /// <summary>
    /// Each click creates a new effect object and hands it to the model.
    /// </summary>
    private void HandleAddBlurEffectClick(object sender, RoutedEventArgs e) => Model?.AddEffect(new BlurEffect(10));

    private void HandleAddDropShadowEffectClick(object sender, RoutedEventArgs e) => Model?.AddEffect(new DropShadowEffect());

    private void HandleClearEffectsClick(object sender, RoutedEventArgs e) => Model?.ClearEffects();

    private void HandleAddPointClick(object sender, RoutedEventArgs e) => Model?.AddPoint();

    private void HandleRemovePointClick(object sender, RoutedEventArgs e) => Model?.RemovePoint();

    #endregion
}
