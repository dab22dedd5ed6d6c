/*
 * Backs the main menu with fixed command parameters for the import, export, update-check and
 * sidebar commands, up to five recent case paths, and a list of plugin reports. The recent-case
 * properties read the settings list on every access, and any change to that list re-raises all ten
 * of their notifications. When the extensions feature is on, the plugin registry is refreshed on a
 * background task. The report list is rebuilt on the main thread after that refresh and whenever
 * the registry raises Changed.
 */
using System.Linq;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Themes;
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
  /// <summary>
  /// Registered as a singleton, so one instance holds the event subscriptions made in the
  /// constructor.
  /// </summary>
  [ServiceRegistration(CreationPolicy.Singleton, typeof(IMenuViewModel))]
  public class MenuViewModel : ViewModelBase, IMenuViewModel
  {
    /// <summary>
    /// Lazy, so the registry is created only when the extensions feature is on; only code reached
    /// through that branch reads Value.
    /// </summary>
    private readonly Lazy<IPluginRegistry> _pluginRegistry;
    private IReadOnlyList<PluginReportMenuItem> _pluginReports = Array.Empty<PluginReportMenuItem>();

    public MenuViewModel(Themes.IThemeManager themeManager, Lazy<IPluginRegistry> pluginRegistry, IViewModelContext viewModelContext)
      : base(viewModelContext)
    {
      OblaRoContext.AppSettings.General.RecentCasePaths.ItemsChanged += HandleRecentCasePathsChanged;

      ShowAllWorkspace = new Workspace(Resources.Workspace_Filename_ShowAll);

      ThemeManager     = themeManager;
      _pluginRegistry  = pluginRegistry;

      if (Globals.HasFeature_Extensions)
      {
        _pluginRegistry.Value.Changed += HandlePluginRegistryChanged;

        // The refresh runs off the calling thread. The handler is then called directly, so the
        // list is filled even if the refresh raises no Changed event. The task is discarded, so
        // faults are logged instead.
        _ = Task.Run(() =>
        {
          _pluginRegistry.Value.EnsureRefreshed();
          HandlePluginRegistryChanged(this, EventArgs.Empty);
        }).HandleFaulted(LogAspect.Plugins | LogAspect.Ui);
      }
    }

    /// <summary>
    /// Reports contributed by runnable plugins that accept no particular media
    /// type, sorted by display name. Empty until the first refresh completes.
    /// </summary>
    public IReadOnlyList<PluginReportMenuItem> PluginReports
    {
      get => _pluginReports;
      private set
      {
        // SetProperty returns true only when the value changed, so HasPluginReports is
        // re-announced only then.
        if (Notifier.SetProperty(ref _pluginReports, value))
        {
          OnPropertyChanged(nameof(HasPluginReports));
        }
      }
    }

    /// <summary>
    /// True when at least one plugin report is available.
    /// </summary>
    public bool HasPluginReports => PluginReports.Count > 0;

    /// <summary>
    /// Can be raised on any thread, including the background refresh, so the rebuild is marshalled
    /// to the main thread and PluginReports only changes there.
    /// </summary>
    private void HandlePluginRegistryChanged(object sender, EventArgs e)
    {
      _ = OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
      {
        // Keeps plugins that can run and accept an empty media-type list, then turns every report
        // of each into its own menu item. Items are ordered by DisplayName ignoring case, so
        // "alpha" comes before "Beta".
        PluginReports = _pluginRegistry.Value.Plugins
          .Where(p => p.CanRun && p.Manifest.Accepts(Array.Empty<MediaType>()))
          .SelectMany(p => p.Manifest.Reports.Select(r => new PluginReportMenuItem(p, r)))
          .OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
          .ToArray();
      }).HandleFaulted(LogAspect.Plugins | LogAspect.Ui);
    }

    public void OpenLogFileLocation()
    {
      Commands.OpenInFilesystem.Execute(OblaRoContext.Paths.Log);
    }

    /// <summary>
    /// One insert or removal can shift every slot, so all ten properties are raised for any change.
    /// Exceptions are logged rather than passed back to the code that changed the list.
    /// </summary>
    private void HandleRecentCasePathsChanged(object sender, CollectionChangeEventArgs<string> e)
    {
      try
      {
        OnPropertyChanged(nameof(RecentCase1));
        OnPropertyChanged(nameof(RecentCase2));
        OnPropertyChanged(nameof(RecentCase3));
        OnPropertyChanged(nameof(RecentCase4));
        OnPropertyChanged(nameof(RecentCase5));

        OnPropertyChanged(nameof(HasRecentCase1));
        OnPropertyChanged(nameof(HasRecentCase2));
        OnPropertyChanged(nameof(HasRecentCase3));
        OnPropertyChanged(nameof(HasRecentCase4));
        OnPropertyChanged(nameof(HasRecentCase5));
      }
      catch (Exception ex)
      {
        Log.Handle(ex, LogAspect.Exception);
      }
    }

    public Themes.IThemeManager ThemeManager { get; }

    public CheckForUpdatesCommandParameter CheckForUpdatesCommandParameter { get; } = new CheckForUpdatesCommandParameter
    {
      NotifyIfNoUpdates = true
    };

    /// <summary>
    /// Each parameter object is created once per instance and differs only in Format.
    /// </summary>
    public ImportCommandParameter ImportDesignationScriptsCommandParameter { get; } = new ImportCommandParameter
    {
      Format = ImportFormat.DesignationScripts
    };

    public ImportCommandParameter ImportMediaScriptsCommandParameter { get; } = new ImportCommandParameter
    {
      Format = ImportFormat.MediaScripts
    };

    public ImportCommandParameter ImportTimelineScriptsCommandParameter { get; } = new ImportCommandParameter
    {
      Format = ImportFormat.TimelineScripts
    };

    public ImportCommandParameter ImportNotebooksCommandParameter { get; } = new ImportCommandParameter
    {
      Format = ImportFormat.Notebooks
    };

    public ImportCommandParameter ImportMediaBatesNumbersCommandParameter { get; } = new ImportCommandParameter
    {
	    Format = ImportFormat.MediaBatesNumbers
    };

    public ImportCommandParameter ImportMediaNamesCommandParameter { get; } = new ImportCommandParameter
    {
	    Format = ImportFormat.MediaNames
    };

    public ExportCommandParameter ExportExhibitListCommandParameter { get; } = new ExportCommandParameter
    {
      Format = ExportFormat.ExhibitList
    };

    public ShowMediaSidebarViewCommandParameter ShowMediaSidebarCommandParameter { get; } = new ShowMediaSidebarViewCommandParameter
    {
      Settings = new MediaTreeSettings(),
      ShowAllRecords = true
    };

    /// <summary>
    /// Slots map to list indexes 0 to 4 and return null when the list is too short. With three
    /// paths, RecentCase1 to 3 are set and RecentCase4 and 5 are null.
    /// </summary>
    public string RecentCase1 => !HasRecentCase1 ? null : AppSettings.General.RecentCasePaths[0];
    public string RecentCase2 => !HasRecentCase2 ? null : AppSettings.General.RecentCasePaths[1];
    public string RecentCase3 => !HasRecentCase3 ? null : AppSettings.General.RecentCasePaths[2];
    public string RecentCase4 => !HasRecentCase4 ? null : AppSettings.General.RecentCasePaths[3];
    public string RecentCase5 => !HasRecentCase5 ? null : AppSettings.General.RecentCasePaths[4];

    /// <summary>
    /// Each flag is true when the list holds at least that many paths. Entries past the fifth are
    /// never exposed.
    /// </summary>
    public bool HasRecentCase1 => AppSettings.General.RecentCasePaths.Count >= 1;
    public bool HasRecentCase2 => AppSettings.General.RecentCasePaths.Count >= 2;
    public bool HasRecentCase3 => AppSettings.General.RecentCasePaths.Count >= 3;
    public bool HasRecentCase4 => AppSettings.General.RecentCasePaths.Count >= 4;
    public bool HasRecentCase5 => AppSettings.General.RecentCasePaths.Count >= 5;

    public Workspace ShowAllWorkspace { get; set; }
  }
}
