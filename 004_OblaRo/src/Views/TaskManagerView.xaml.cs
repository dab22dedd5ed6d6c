/*
 * A dialog view whose Stop and Stop All buttons ask the view model to stop the selected work or
 * all work, when the view model is a TaskManagerViewModel.
 */
using System.Windows;
using OblaRo.Graphics;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class TaskManagerView : TaskManagerViewBase
{
    public TaskManagerView()
    {
        InitializeComponent();
    }

    private void HandleStopClick(object sender, RoutedEventArgs e)
    {
        (ViewModel as TaskManagerViewModel)?.StopSelectedWork();
    }

    private void HandleStopAllClick(object sender, RoutedEventArgs e)
    {
        (ViewModel as TaskManagerViewModel)?.StopAllWork();
    }
}
