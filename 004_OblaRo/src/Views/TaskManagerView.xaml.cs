using OblaRo.Graphics;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class TaskManagerView : TaskManagerViewBase
{
    /// <summary>
    /// Dialog view for ITaskManagerViewModel. Its layout comes from XAML.
    /// </summary>
    public TaskManagerView()
    {
        InitializeComponent();
    }
}
