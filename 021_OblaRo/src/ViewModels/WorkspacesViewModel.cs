/*
 * Exposes the workspaces stored in settings as a list of options labelled by name. The list is
 * rebuilt when the view attaches and again whenever the settings collection changes. It can also
 * hide the workspace toolbar by clearing its visibility setting.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.ViewModels;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IWorkspacesViewModel))]
	public class WorkspacesViewModel : ViewModelBase, IWorkspacesViewModel
	{
		public WorkspacesViewModel(IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			OblaRoContext.AppSettings.UserInterface.Workspaces.ItemsChanged += Workspaces_ItemsChanged;
			this.SetViewSynchronizationEnabled(Workspaces, true);
		}

		public Options<Workspace> Workspaces { get; } = new Options<Workspace>();

		public void HideWorkspaceRibbon()
		{
			OblaRoContext.AppSettings.UserInterface.IsWorkspaceToolbarVisible = false;
		}

		protected override void OnViewAttached()
		{
			base.OnViewAttached();
			// Fills the list on first attach, since the constructor only subscribes to later
			// changes.
			RefreshWorkspaces();
		}

		private void RefreshWorkspaces()
		{
			var items = OblaRoContext.AppSettings.UserInterface.Workspaces.ReadOnly.SelectToReadOnly(w =>
				Option.Create(w.Name, w));
			Workspaces.SetItems(items);
		}

		private void Workspaces_ItemsChanged(object sender, CollectionChangeEventArgs<Workspace> e)
		{
			RefreshWorkspaces();
		}
	}
}
