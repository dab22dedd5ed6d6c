/*
 * Rebuilds the ScrollViewer that hosts the property grid 250 ms after a text box changes. Wheel
 * input is re-raised from that ScrollViewer, so controls inside the grid do not take it.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
[DockablePresentation(Position = DockPosition.Right, InsertAtBeginning = true, DesiredPaneWidth = 280f)]
public partial class PropertiesView : PropertiesViewBase
{
    public PropertiesView()
    {
        InitializeComponent();
    }

    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change starts its own delayed rebuild, and the returned task is discarded
        // rather than awaited.
        _ = Task.Run(
            async () =>
            {
                await Task.Delay(250);

                // The delay runs off the UI thread, so the changes to the visual tree go back
                // through the container's dispatcher.
                await container.Dispatcher.InvokeAsync(
                    () =>
                    {
                        if (grid.Parent is ScrollViewer scrollViewer)
                        {
                            scrollViewer.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
                            // Clearing Content releases the grid from its old host. A WPF element
                            // can have only one logical parent, so making it the Content of the
                            // new ScrollViewer below would otherwise fail.
                            scrollViewer.Content = null;
                        }

                        scrollViewer =
                            new ScrollViewer
                            {
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                VerticalAlignment = VerticalAlignment.Stretch,
                                Content = grid
                            };

                        scrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;

                        container.Child = scrollViewer;
                    }
                );
            }
        );
    }

    /// <summary>
    /// A value with a popup editor (an admitted date, a file to browse for) is changed through it.
    /// </summary>
    private void HandleShowPopupEditorClick(object sender, RoutedEventArgs e)
        => ((sender as FrameworkElement)?.DataContext as WriteablePropertyValue)?.ShowPopupEditor().HandleFaulted(LogAspect.View);

    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A new MouseWheel event with the same device, timestamp and delta is raised from the
        // ScrollViewer itself. Marking the preview handled means the original wheel event reaches
        // later handlers already handled.
        MouseWheelEventArgs eventArg =
            new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = e.Source
            };

        ((ScrollViewer)sender).RaiseEvent(eventArg);
        e.Handled = true;
    }
}
