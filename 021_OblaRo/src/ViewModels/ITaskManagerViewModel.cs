using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models with a task list view.
/// </summary>
public partial interface ITaskManagerViewModel : IDialogViewModel
{
    /// <summary>
    /// The collection of work the view displays.
    /// </summary>
    ObservableList<IWork> Work { get; }

    /// <summary>
    /// Message shown above the task list.
    /// </summary>
    string Message { get; set; }
    /// <summary>
    /// Message shown in the footer of the task list.
    /// </summary>
    string FooterMessage { get; set; }
}
