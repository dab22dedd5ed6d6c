/*
 * Tracks which of six preset workspaces is active and exposes one bindable flag per preset,
 * alongside the list of saved workspaces from settings. The current preset is derived by matching
 * the navigation service's current workspace path against preset file paths in the app workspace
 * folder. Setting a flag to true opens that preset through a command instead. The
 * workspace-changed event then re-derives the preset from the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.ViewModels;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IWorkflowsViewModel))]
	public class WorkflowsViewModel : ViewModelBase, IWorkflowsViewModel
	{
		public WorkflowsViewModel(IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			// Keeps both the workspace list and the active preset current after construction;
			// OnViewAttached does the initial fill.
			AppSettings.UserInterface.Workspaces.ItemsChanged += Workspaces_ItemsChanged;
			NavigationService.Workspaces.WorkspaceChanged += Workspaces_WorkspaceChanged;

			var folder = ViewModelContext.FileManager.Paths.AppWorkspaceFolder;
			// Maps the full file path of each preset to its kind; RefreshCurrentWorkspace looks up
			// the navigation service's current path here, so a path that differs in any way from
			// these combined strings yields None.
			_presetsByPath = new Dictionary<string, WorkspacePresetKind>
			{
				{ Path.Combine(folder, Resources.Workspace_Filename_AddMedia), WorkspacePresetKind.AddMedia },
				{ Path.Combine(folder, Resources.Workspace_Filename_AnnotatePresent), WorkspacePresetKind.Annotate },
				{ Path.Combine(folder, Resources.Workspace_Filename_BuildNotebooks), WorkspacePresetKind.BuildNotebooks },
				{ Path.Combine(folder, Resources.Workspace_Filename_CreateEditDesignations), WorkspacePresetKind.CreateDesignations },
				{ Path.Combine(folder, Resources.Workspace_Filename_LinkDocsToVideo), WorkspacePresetKind.LinkMedia },
				{ Path.Combine(folder, Resources.Workspace_Filename_PresentDesignations), WorkspacePresetKind.PresentDesignations }
			};

			this.SetViewSynchronizationEnabled(Workspaces, true);
		}

		public Options<Workspace> Workspaces { get; } = new Options<Workspace>();

		public async Task OpenPreset(WorkspacePresetKind preset)
		{
			// On the main thread, sets CurrentWorkspace first so the matching flag turns on before
			// the command runs, then waits 100 ms before executing the preset command with the
			// boxed value.
			await OblaRoContext.MainThreadDispatcher.InvokeAsync(async () =>
				{
					CurrentWorkspace = preset;
					await Task.Delay(100);
					await Commands.OpenWorkspacePreset.Execute(Boxed.Box(preset));
				});
		}

		protected override void OnViewAttached()
		{
			base.OnViewAttached();

			RefreshWorkspaces();
			RefreshCurrentWorkspace();
		}

		private void RefreshWorkspaces()
		{
			// Rebuilds the whole option list, each option labelled by the workspace's Name, rather
			// than applying the individual change.
			var items = OblaRoContext.AppSettings.UserInterface.Workspaces.ReadOnly.SelectToReadOnly(
				w => Option.Create(w.Name, w));
			Workspaces.SetItems(items);
		}

		private void RefreshCurrentWorkspace()
		{
			var currentPath = NavigationService.Workspaces.Current;
			var preset = WorkspacePresetKind.None;

			// For example, if the current path is the AddMedia file in the workspace folder,
			// preset becomes AddMedia and only IsAddMediaWorkspaceActive reads true; any other
			// path leaves None, so all six flags read false.
			if (_presetsByPath.TryGetValue(currentPath, out var value))
			{
				preset = value;
			}

			CurrentWorkspace = preset;
		}

		private void Workspaces_WorkspaceChanged(object sender, EventArgs e)
		{
			RefreshCurrentWorkspace();
		}

		private void Workspaces_ItemsChanged(object sender, CollectionChangeEventArgs<Workspace> e)
		{
			RefreshWorkspaces();
		}

		private WorkspacePresetKind CurrentWorkspace
		{
			get => _currentWorkspace;
			set
			{
				// Returns early when SetProperty reports no change; otherwise the six flags below
				// are computed from this field, so each of them must be announced too.
				if (!Notifier.SetProperty(ref _currentWorkspace, value)) return;
				OnPropertyChanged(nameof(CurrentWorkspace));
				OnPropertyChanged(nameof(IsAddMediaWorkspaceActive));
				OnPropertyChanged(nameof(IsLinkMediaWorkspaceActive));
				OnPropertyChanged(nameof(IsAnnotateWorkspaceActive));
				OnPropertyChanged(nameof(IsPresentDesignationsWorkspaceActive));
				OnPropertyChanged(nameof(IsBuildNotebooksWorkspaceActive));
				OnPropertyChanged(nameof(IsCreateDesignationsWorkspaceActive));
			}
		}

		public bool IsAddMediaWorkspaceActive
		{
			get => CurrentWorkspace == WorkspacePresetKind.AddMedia;
			set
			{
				// Only true starts opening the preset; false is ignored, so a flag clears only
				// when CurrentWorkspace moves to another value. The task is not awaited and any
				// fault goes to the logging handler.
				if (value)
				{
					OpenPreset(WorkspacePresetKind.AddMedia).HandleFaulted(LogAspect.DelegateHandler);
				}
			}
		}

		public bool IsLinkMediaWorkspaceActive
		{
			get => CurrentWorkspace == WorkspacePresetKind.LinkMedia;
			set
			{
				if (value)
				{
					OpenPreset(WorkspacePresetKind.LinkMedia).HandleFaulted(LogAspect.DelegateHandler);
				}
			}
		}

		public bool IsAnnotateWorkspaceActive
		{
			get => CurrentWorkspace == WorkspacePresetKind.Annotate;
			set
			{
				if (value)
				{
					OpenPreset(WorkspacePresetKind.Annotate).HandleFaulted(LogAspect.DelegateHandler);
				}
			}
		}

		public bool IsPresentDesignationsWorkspaceActive
		{
			get => CurrentWorkspace == WorkspacePresetKind.PresentDesignations;
			set
			{
				if (value)
				{
					OpenPreset(WorkspacePresetKind.PresentDesignations).HandleFaulted(LogAspect.DelegateHandler);
				}
			}
		}

		public bool IsBuildNotebooksWorkspaceActive
		{
			get => CurrentWorkspace == WorkspacePresetKind.BuildNotebooks;
			set
			{
				if (value)
				{
					OpenPreset(WorkspacePresetKind.BuildNotebooks).HandleFaulted(LogAspect.DelegateHandler);
				}
			}
		}

		public bool IsCreateDesignationsWorkspaceActive
		{
			get => CurrentWorkspace == WorkspacePresetKind.CreateDesignations;
			set
			{
				if (value)
				{
					OpenPreset(WorkspacePresetKind.CreateDesignations).HandleFaulted(LogAspect.DelegateHandler);
				}
			}
		}

		/// <summary>
		/// Backing field for CurrentWorkspace, read by all six flag getters.
		/// </summary>
		private WorkspacePresetKind _currentWorkspace;
		private readonly IReadOnlyDictionary<string, WorkspacePresetKind> _presetsByPath;
	}
}
