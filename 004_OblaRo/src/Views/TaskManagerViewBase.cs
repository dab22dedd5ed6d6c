using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for <see cref="TaskManagerView" />.
/// </summary>
public abstract class TaskManagerViewBase : DialogViewBase<ITaskManagerViewModel>;
