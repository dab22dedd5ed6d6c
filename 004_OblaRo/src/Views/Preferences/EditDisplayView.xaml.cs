using OblaRo.Models;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	[ServiceRegistration]
	public partial class EditDisplayView
	{
		public EditDisplayView()
		{
			InitializeComponent();
		}
	}


	/// <summary>
	/// Non-generic base so XAML can name it as the root type.
	/// </summary>
	public abstract class EditDisplayViewBase : DialogViewBase<IEditDisplayViewModel>
	{ }
}
