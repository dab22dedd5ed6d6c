/*
 * A member-free interface that joins ICanvasViewModel and IDockableViewModel into one type.
 */
namespace OblaRo.ViewModels.Designations;

public interface IDesignationDashboardViewModel : ICanvasViewModel, IDockableViewModel
{
}
