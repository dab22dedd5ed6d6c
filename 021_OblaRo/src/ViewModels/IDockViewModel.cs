using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Devices;
using OblaRo.Models;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model that represents the dock layout of the case document.
/// </summary>
public interface IDockViewModel : IViewModel
{
	/// <summary>
	/// Opens the default set of dockables of the case document.
	/// </summary>
	Task OpenDefaultWorkspace();
}
