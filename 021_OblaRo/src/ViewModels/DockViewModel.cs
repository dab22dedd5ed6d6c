/*
 * Single shared view model for the dock. OpenDefaultWorkspace opens the Annotate workspace preset
 * by running the OpenWorkspacePreset command with the preset boxed as its parameter.
 */
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using System;
using System.Threading.Tasks;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Plugins;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IDockViewModel))]
    public class DockViewModel : ViewModelBase, IDockViewModel
    {
        public DockViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
        }

        public async Task OpenDefaultWorkspace()
        {
            await Commands.OpenWorkspacePreset.Execute(WorkspacePresetKind.Annotate.Box());
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
        }
    }
}
