using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Messaging;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Themes;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Represents the primary app window.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IMainViewModel), typeof(IWindowViewModel))]
    public class MainViewModel : WindowViewModelBase, IMainViewModel
    {
        Color _borderColor;
        string? _caseFolderPath;
        string? _caseFolderPathWithDirectorySeparator;
        string? _caseName;
        bool _isCaseOpen;

        /// <summary>
        /// Initializes a new instance of <see cref="MainViewModel" />.
        /// </summary>
        public MainViewModel(ISystemInfo system, Themes.IThemeManager themeManager,
            IStatusBarViewModel statusBarModel,
            IMenuViewModel menuModel,
            IWorkspacesViewModel workspacesModel,
            IWorkflowsViewModel workflowsModel,
            IDockViewModel dockModel,
            IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            DisplayName = Resources.App_Name;
            System = system;
            StatusBarModel = statusBarModel;
            MenuModel = menuModel;
            WorkspacesModel = workspacesModel;
            WorkflowsModel = workflowsModel;
            DockModel = dockModel;
            ThemeManager = themeManager;

            //Always handle changes to the presentation mode.
            OblaRoContext.AppMessenger.Register<PresentationModeChangedMessage>(this, HandlePresentationModeChanged);

            //Always handle changes to the theme.
            themeManager.PropertyChanged += HandleThemePropertyChanged;
        }

        public void HideWorkspaceRibbon()
        {
            this.OblaRoContext.AppSettings.UserInterface.IsWorkspaceToolbarVisible = false;
        }

        public void ShowWorkspaceRibbon()
        {
            this.OblaRoContext.AppSettings.UserInterface.IsWorkspaceToolbarVisible = true;
        }

        /// <summary>
        /// The ready message is sent without awaiting, so extension handlers cannot delay the view.
        /// Faults are passed to HandleFaulted.
        /// </summary>
        protected override void OnViewAppeared()
        {
            //Notify any extensions that the main view is ready.
            ViewModelContext.AppMessenger.SendAsync(new MainViewReadyMessage()).HandleFaulted();

            base.OnViewAppeared();
            // Sets the initial border colour, since no mode-change message arrives for the state
            // at startup.
            OnPresentationModeChanged();
        }

        protected override void OnViewDisappeared()
        {
            base.OnViewDisappeared();
            // Runs after the base handler. Closing the main window shuts down every service, and
            // this shutdown cannot be cancelled.
            OblaRoContext.Shutdown(false); //Ensure all services are disposed. Forced shutdown.
        }
        #pragma warning restore CA1822 // Mark members as static

#pragma warning disable CA1822 // Mark members as static
        protected override async Task<bool> CanClose(object? param = null)
        {
            // The window closes only when the Exit command reports IsCompleted, so a cancelled
            // exit keeps it open.
            return (await Commands.Exit.Execute()).IsCompleted;
        }
        #pragma warning restore CA1822 // Mark members as static

        protected override Task OnCaseClosed(CaseClosedMessage msg)
        {
            RefreshHeader();

            return Task.CompletedTask;
        }

        protected override Task OnCaseOpened(CaseOpenedMessage msg)
        {
            RefreshHeader();
            
            return Task.CompletedTask;
        }

        void RefreshHeader()
        {
            try
            {
                var header = Resources.App_Name;
                // The held case is released when the using block ends, so its values are copied
                // into properties first.
                if (ViewModelContext.Case.TryHold(out var x))
                {
                    using (x)
                    {
                        // For a case named "Smith", the header becomes App_Name, then two spaces,
                        // a figure dash, two spaces, and "Smith".
                        header = $"{header}  ‒  {x.CaseName}";
                        CaseName = x.CaseName;

                        var caseFolderPath = x.CasePaths.CaseFolderLocation;
                        CaseFolderPath = caseFolderPath;
                        // All trailing slashes of either kind are removed, then one platform
                        // separator is added. For example, "/cases/a//" becomes "/cases/a/" and
                        // "/" stays "/".
                        CaseFolderPathWithDirectorySeparator = $"{caseFolderPath.TrimEnd('/', '\\')}{(global::System.IO.Path.DirectorySeparatorChar)}";
                        IsCaseOpen = true;
                    }
                }    
                else
                {
                    IsCaseOpen = false;
                    CaseName = null;
                    CaseFolderPath = null;
                    CaseFolderPathWithDirectorySeparator = null;
                }

                // This is reached only when nothing above threw. On an exception the title stays
                // as it was, though some case properties may already be updated.
                DisplayName = header;
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
            }
        }

        void OnPresentationModeChanged()
        {
            // On-air takes precedence when both on-air and off-air report true.
            if (NavigationService.Presentation.IsPresentingOnAir)
            {
                BorderColor = ThemeManager.Presentation_OnAirIndicator_BackgroundColor;
            }
            else if (NavigationService.Presentation.IsPresentingOffAir)
            {
                BorderColor = ThemeManager.Presentation_OffAirIndicator_BackgroundColor;
            }
            else
            {
                BorderColor = ThemeManager.AccentColor;
            }
        }

        Task HandlePresentationModeChanged(object recipient, PresentationModeChangedMessage msg, CancellationToken t)
        {
            OnPresentationModeChanged();
            return Task.CompletedTask;
        }

        void HandleThemePropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A null property name means all properties changed, so the colour is recomputed.
                case null:
                case "AccentColor":
                case "Presentation_OnAirIndicator_BackgroundColor":
                case "Presentation_OffAirIndicator_BackgroundColor":
                    OnPresentationModeChanged();
                    break;
            }
        }

        /// <summary>
        /// Gets a value for the root Status Bar control.
        /// </summary>
        public IStatusBarViewModel StatusBarModel { get; }
        /// <summary>
        /// Gets a value for the root Menu control.
        /// </summary>
        public IMenuViewModel MenuModel { get; }
        /// <summary>
        /// Gets a value for the root Workspaces control.
        /// </summary>
        public IWorkspacesViewModel WorkspacesModel { get; }
        /// <summary>
        /// Gets a value for the root Workflows control.
        /// </summary>
        public IWorkflowsViewModel WorkflowsModel { get; }
        /// <summary>
        /// Gets a value for the root Dock control.
        /// </summary>
        public IDockViewModel DockModel { get; }
        /// <summary>
        /// Gets a value that indicates the current theme manager.
        /// </summary>
        public Themes.IThemeManager ThemeManager { get; }
        /// <summary>
        /// Gets a value that indicates the current system information.
        /// </summary>
        public ISystemInfo System { get; }

        /// <summary>
        /// Gets a value indicating whether the user currently has an .oc file (case) open.
        /// </summary>
        public bool IsCaseOpen
        {
            get => _isCaseOpen;
            set => Notifier.SetProperty(ref _isCaseOpen, value);
        }
        /// <summary>
        /// Gets a value for the current case's name.
        /// </summary>
        public string? CaseName
        {
            get => _caseName;
            set => Notifier.SetProperty(ref _caseName, value);
        }
        /// <summary>
        /// Gets the top-level folder for the current case (or null).
        /// </summary>
        public string? CaseFolderPath
        {
            get => _caseFolderPath;
            set => Notifier.SetProperty(ref _caseFolderPath, value);
        }
        public string? CaseFolderPathWithDirectorySeparator
        {
            get => _caseFolderPathWithDirectorySeparator;
            set => Notifier.SetProperty(ref _caseFolderPathWithDirectorySeparator, value);
        }
        /// <summary>
        /// Gets a value that indicates the color of the window border (always visible).
        /// </summary>
        public Color BorderColor
        {
            get => _borderColor;
            set => Notifier.SetProperty(ref _borderColor, value);
        }
    }
}
