/*
 * Window that shows a presentation display together with its toolbar menus. Clicks on the callout
 * style, toolbar scale, toolbar side and reset items are read from the clicked element's Tag and
 * passed to the presentation view model, while layout passes report the canvas size to the
 * window's view model. The menu handlers look up DataContext as PresentationViewModelBase, whereas
 * the size goes to ViewModel, so the two targets are resolved separately.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.ViewModels.Presentation;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics
{
   [ServiceRegistration]
   public partial class FloatingPresentationDisplayView : WindowViewBase<IFloatingPresentationDisplayViewModel>
   {
      /// <summary>
      /// Last canvas bounds sent to the view model; it starts as the default Extent, so the first
      /// readable bounds are compared against that default.
      /// </summary>
      private Spatial.Extent _previousRenderBounds;

      public FloatingPresentationDisplayView()
      {
         InitializeComponent();

         // One item a side, captioned with its name.
         foreach (var side in Enum.GetValues<Side>())
         {
            // The Tag holds the enum value itself, which HandleToolbarSideClick matches as a Side.
            ToolbarSideMenu.Items.Add(new MenuItem { Header = side.ToString(), Tag = side });
         }
      }

      private PresentationViewModelBase? Model => DataContext as PresentationViewModelBase;

      /// <summary>A click on one of the three style options bubbles here; the item carries its option.</summary>
      private void HandleCalloutStyleClick(object sender, RoutedEventArgs e)
      {
         if (e.OriginalSource is FrameworkElement { Tag: Option<CalloutAnnotationSettings> style })
         {
            Model?.SetCalloutStyle(style);
         }
      }

      private void HandleToolbarScaleClick(object sender, RoutedEventArgs e)
      {
         // Scale items carry their factor as a string tag; invariant parsing makes a tag of "1.5"
         // give 1.5f whatever decimal separator the current culture uses.
         if (e.OriginalSource is FrameworkElement { Tag: string scale })
         {
            Model?.SetToolbarScale(float.Parse(scale, CultureInfo.InvariantCulture));
         }
      }

      private void HandleToolbarSideClick(object sender, RoutedEventArgs e)
      {
         if (e.OriginalSource is FrameworkElement { Tag: Side side })
         {
            Model?.SetToolbarPosition(side);
         }
      }

      private void HandleResetToolbarClick(object sender, RoutedEventArgs e) => Model?.ResetToolbarToDefault();

      private void HandleLayoutUpdated(object sender, EventArgs e)
      {
         var viewModel = ViewModel;
         // LayoutUpdated fires on any layout pass, so the handler returns early while the window
         // is hidden or has no view model.
         if (viewModel is null || !IsVisible)
         {
            return;
         }

         // Unreadable bounds, or bounds equivalent to the last stored ones within
         // Tolerance.Offset(1f), stop here, so AvailableSize is only set when the bounds actually
         // differ.
         if (!CanvasControl.TryGetRenderBounds(out var renderBounds) ||
             renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1f)))
         {
            return;
         }

         // Kept so that the next pass compares against the bounds that were last sent.
         _previousRenderBounds = renderBounds;

         viewModel.AvailableSize = renderBounds.Size;
      }
   }
}
