/*
 * Converts the application's settings tree to and from a single XML document rooted at
 * OblaRoSettings. The settings constructor reads each section of an IAppSettings into its own
 * section DTO and flattens the updater, general and user-interface values into properties here.
 * CopyTo runs in two stages. First it writes the flat values, each only when the file actually
 * holds one. Then it hands each present section DTO its matching destination section, but only if
 * the stored version passes the minimum check.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Dto.Settings;

namespace OblaRo.Dto;

/// <summary>
///   Models a DTO that mirrors <see cref="IAppSettings" />.</summary>
[XmlRoot("OblaRoSettings")]
public class AppSettingsDto : RootDto<IAppSettings>
{
  #region Constructors

  /// <summary>
  ///   Initializes a new instance of the <see cref="AppSettingsDto" />
  ///   class.</summary>
  public AppSettingsDto()
    : base( CurrentVersion )
  {
    // Nothing to do.
  }

  /// <summary>
  ///   Initializes a new instance of the <see cref="AppSettingsDto" />
  ///   class.</summary>
  /// <param name="settings">
  ///   The source of property values.</param>
  public AppSettingsDto( IAppSettings settings )
    : base( CurrentVersion )
  {
    // Each section of the settings gets its own DTO built from the matching settings object, for
    // example Audiovisuals feeds AudioVisualSettings and MediaRegistration feeds
    // RegistrationSettings.
    this.MediaBarSettings = new MediaBarSettingsDto( settings.MediaBar );
    this.AudioVisualSettings = new AudioVisualSettingsDto( settings.Audiovisuals );
    this.DatabaseSettings = new DatabaseSettingsDto( settings.Database );
    this.DesignationSettings = new DesignationSettingsDto( settings.Designations );
    this.DiagnosticSettings = new DiagnosticSettingsDto( settings.Diagnostics );
    this.LicenseSettings = new LicenseSettingsDto( settings.Licensing );
    this.PresentationSettings = new PresentationSettingsDto( settings.Presentation );
    this.RegistrationSettings = new RegistrationSettingsDto( settings.MediaRegistration );
    this.PrintSettings = new PrintSettingsDto( settings.Printing );
    this.ExportSettings = new ExportSettingsDto( settings.Export );
    this.ImportSettings = new ImportSettingsDto( settings.Import );
    this.ReportSettings = new ReportSettingsDto( settings.Reporting );
    this.FileBrowserSettings = new FileBrowserSettingsDto( settings.FileBrowser );
    this.ImageStamperSettings = new ImageStamperSettingsDto( settings.ImageStamper );
    this.ProSyncSettings = new ProSyncSettingsDto( settings.ProSync );

    // The suppressed versions are copied into an array sized to the collection's Count, filled in
    // enumeration order.
    var suppressedVersions = settings.Updater.SuppressedUpdateVersions;
    var index = 0;
    this.SuppressedUpdateVersions = new string[ suppressedVersions.Count ];
    foreach( var version in suppressedVersions ) this.SuppressedUpdateVersions[ index++ ] = version;

    var recentCasePaths = new List<string>();
    // Only the first five recent case paths are saved: a list of seven paths is written as its
    // first five.
    recentCasePaths.AddRange( settings.General.RecentCasePaths.Take(5) );
    this.RecentCasePaths = recentCasePaths.ToArray();

    this.UIScale = settings.UserInterface.UIScale.Create();
    this.ReleaseTrack = settings.Updater.ReleaseTrack;
    this.CheckForUpdatesAtLaunch = settings.Updater.CheckForUpdatesAtLaunch.Create();
    this.IsMainViewFullScreen = settings.UserInterface.IsMainViewFullScreen.Create();
    this.ResetUIHardwareAccelerationOnAppFocus = settings.UserInterface.ResetUIHardwareAccelerationOnAppFocus.Create();
    this.IsWorkspaceToolbarVisible = settings.UserInterface.IsWorkspaceToolbarVisible.Create();
    this.IsFullKeyboardNavigationEnabled = settings.UserInterface.IsFullKeyboardNavigationEnabled.Create();
    this.MainViewBounds = settings.UserInterface.MainViewBounds.Create();
    // The active workspace goes through WorkspaceDto.Create rather than the constructor used for
    // the Workspaces list below.
    this.ActiveWorkspace = WorkspaceDto.Create( settings.UserInterface.ActiveWorkspace );

    // Workspaces, custom hotkeys and default log aspects stay null when their source is empty, so
    // XmlSerializer writes no element for them.
    if( settings.UserInterface.Workspaces.Any() )
    {
      var workspaces = new List<WorkspaceDto>();
      workspaces.AddRange( settings.UserInterface.Workspaces.Select( w => new WorkspaceDto( w ) ) );
      this.Workspaces = workspaces.ToArray();
    }

    if( settings.UserInterface.CustomHotkeys.Any() )
    {
      var customHotkeys = new List<CommandHotkeyDto>();
      customHotkeys.AddRange( settings.UserInterface.CustomHotkeys.Select( c => new CommandHotkeyDto( c ) ) );
      this.CustomHotkeys = customHotkeys.ToArray();
    }

    if( settings.General.DefaultCaseActivityLogAspects.Any() )
    {
      var aspects = new List<ValueDto<LogAspect>>();
      aspects.AddRange( settings.General.DefaultCaseActivityLogAspects.Select( c => c.Create() ) );
      this.DefaultCaseActivityLogAspects = aspects.ToArray();
    }

    this.LockPanes = settings.UserInterface.LockPanes.Create();
    // Colors is assigned on every call, so an empty palette is written as an empty array rather
    // than left null.
    this.Colors = settings.General.Colors.SelectToArray( c => c.Create() );
    this.TempFolderPath = settings.General.TempFolderPath;
    this.SettingsFilePath = settings.General.SettingsFilePath;
    // The threshold is written as its total seconds, so a two-minute threshold is stored as 120.
    this.SharedCaseActivityNotifyThresholdSeconds = settings.General.SharedCaseActivityNofifyThreshold.TotalSeconds.Create();
    // Feature flags are joined into one space-separated string, which CopyTo splits back on
    // spaces: the flags Alpha and Beta are stored as "Alpha Beta".
    this.FeatureFlags = settings.General.FeatureFlags.Join( " " )!.Create( skipIfNull: true );
  }

  #endregion

  #region Methods

  /// <inheritdoc />
  public override void CopyTo( IAppSettings destination, bool deepCopy = false )
  {
    try
    {
      // Upgrades run before any value is read, so whatever they change on this DTO is what the
      // steps below copy.
      DtoHelper.ApplyUpgrades( this );

      // Each step below changes the destination only when the DTO holds a value, so anything
      // missing from the file keeps the destination's current value.
      if( this.DefaultCaseActivityLogAspects.TryGetValues( out var aspects ) )
      {
        destination.General.DefaultCaseActivityLogAspects = aspects;
      }

      if( this.FeatureFlags.TryGetValue( out var featureFlags ) && !string.IsNullOrWhiteSpace( featureFlags ) )
      {
        // Splitting with RemoveEmptyEntries drops extra spaces, so "Alpha  Beta " yields just
        // Alpha and Beta.
        destination.General.FeatureFlags = featureFlags.Split( [' '], StringSplitOptions.RemoveEmptyEntries ).AsReadOnlyArray();
      }

      // An empty colour list is ignored, so a file with no colours does not clear the
      // destination's palette.
      if( this.Colors.TryGetValues( out var colors ) && colors.Count > 0 )
      {
        destination.General.Colors.SetItems( colors );
      }

      // A blank or whitespace-only release track leaves the destination's track unchanged.
      if( !string.IsNullOrWhiteSpace( this.ReleaseTrack )) 
      {
        destination.Updater.ReleaseTrack = this.ReleaseTrack;
      }

      if( this.CheckForUpdatesAtLaunch.TryGetValue( out var checkForUpdatesAtLaunch ) )
      {
        destination.Updater.CheckForUpdatesAtLaunch = checkForUpdatesAtLaunch;
      }

      if( this.UIScale.TryGetValue( out var uiScale ) )
      {
        destination.UserInterface.UIScale = uiScale;
      }

      // A null array leaves the destination list alone; an array that is present but empty is
      // still passed to SetItems.
      if( this.SuppressedUpdateVersions is not null )
      {
        destination.Updater.SuppressedUpdateVersions.SetItems( this.SuppressedUpdateVersions.ToReadOnly() );
      }

      if( this.RecentCasePaths is not null )
      {
        destination.General.RecentCasePaths.SetItems( this.RecentCasePaths.ToReadOnly() );
      }

      if( this.LockPanes.TryGetValue( out var lockPanes ) )
      {
        destination.UserInterface.LockPanes = lockPanes;
      }

      // The active workspace and the workspace and hotkey lists are rebuilt from their DTOs and
      // applied only when the rebuild succeeds.
      if( this.ActiveWorkspace.TryCreate( out var activeWorkspace ) )
      {
        destination.UserInterface.ActiveWorkspace = activeWorkspace;
      }

      if( this.Workspaces.TryCreateEach( out var workspaces ) )
      {
        destination.UserInterface.Workspaces.SetItems( workspaces );
      }

      if( this.CustomHotkeys.TryCreateEach( out var customHotkeys ) )
      {
        destination.UserInterface.CustomHotkeys.SetItems( customHotkeys );
      }

      if( this.MainViewBounds.TryGetValue( out var mainViewBounds ) )
      {
        destination.UserInterface.MainViewBounds = mainViewBounds;
      }

      if( this.IsMainViewFullScreen.TryGetValue( out var isMainViewFullScreen ) )
      {
        destination.UserInterface.IsMainViewFullScreen = isMainViewFullScreen;
      }

      if( this.ResetUIHardwareAccelerationOnAppFocus.TryGetValue( out var resetHardwareAcceleration ) )
      {
        destination.UserInterface.ResetUIHardwareAccelerationOnAppFocus = resetHardwareAcceleration;
      }

      if( this.IsWorkspaceToolbarVisible.TryGetValue( out var isWorkspaceToolbarVisible ) )
      {
        destination.UserInterface.IsWorkspaceToolbarVisible = isWorkspaceToolbarVisible;
      }

      if( this.IsFullKeyboardNavigationEnabled.TryGetValue( out var isFullKeyboardNavigationEnabled ) )
      {
        destination.UserInterface.IsFullKeyboardNavigationEnabled = isFullKeyboardNavigationEnabled;
      }

      if( !string.IsNullOrWhiteSpace( this.TempFolderPath ) )
      {
        destination.General.TempFolderPath = this.TempFolderPath;
      }

      if( !string.IsNullOrWhiteSpace( this.SettingsFilePath ) )
      {
        destination.General.SettingsFilePath = this.SettingsFilePath;
      }

      if( this.SharedCaseActivityNotifyThresholdSeconds.TryGetValue( out var sharedCaseActivityNotifyThreshold ) )
      {
        // The threshold is stored as seconds, e.g. 90 restores as a TimeSpan of 1 minute 30
        // seconds. It is applied only when the file contains it.
        destination.General.SharedCaseActivityNofifyThreshold = TimeSpan.FromSeconds( sharedCaseActivityNotifyThreshold );
      }
    }
    catch( Exception ) { }

    // Validate our version numbers before reading.
    if( string.IsNullOrEmpty( this.Version ) || new Version( this.Version ) < MinVersion )
      return;

    // The section copies run only after the version check above passes: a file at 4.0.4 stops
    // before this point, while 4.0.5 or 4.6.0 continues. The try block has already applied the
    // flat values either way, and an exception in that block skips its remaining steps but not
    // these. A section missing from the file is null and leaves its destination section untouched.
    this.ImageStamperSettings?.CopyTo( destination.ImageStamper, false );
    this.MediaBarSettings?.CopyTo( destination.MediaBar, false );
    this.AudioVisualSettings?.CopyTo( destination.Audiovisuals, false );
    this.DatabaseSettings?.CopyTo( destination.Database, false );
    this.DesignationSettings?.CopyTo( destination.Designations, false );
    this.DiagnosticSettings?.CopyTo( destination.Diagnostics, false );
    this.PresentationSettings?.CopyTo( destination.Presentation, false );
    this.RegistrationSettings?.CopyTo( destination.MediaRegistration, false );
    this.PrintSettings?.CopyTo( destination.Printing, false );
    this.ExportSettings?.CopyTo( destination.Export, false );
    this.ImportSettings?.CopyTo( destination.Import, false );
    this.LicenseSettings?.CopyTo( destination.Licensing, false );
    this.ReportSettings?.CopyTo( destination.Reporting, false );
    this.FileBrowserSettings?.CopyTo( destination.FileBrowser, false );
    this.ProSyncSettings?.CopyTo( destination.ProSync, false );
  }

  #endregion

  #region Properties

  public AudioVisualSettingsDto? AudioVisualSettings 
  { 
    get; 
    set; 
  }

  public DatabaseSettingsDto? DatabaseSettings 
  { 
    get; 
    set; 
  }

  public DesignationSettingsDto? DesignationSettings 
  { 
    get; 
    set; 
  }

  public DiagnosticSettingsDto? DiagnosticSettings 
  { 
    get; 
    set; 
  }

  public ExportSettingsDto? ExportSettings 
  { 
    get; 
    set; 
  }

  public ImageWriterSettingsDto? ImageWriterSettings 
  { 
    get; 
    set; 
  }

  public ImportSettingsDto? ImportSettings 
  { 
    get; 
    set; 
  }

  public LicenseSettingsDto? LicenseSettings 
  { 
    get; 
    set; 
  }

  public RegistrationSettingsDto? RegistrationSettings 
  { 
    get; 
    set; 
  }

  public MediaBarSettingsDto? MediaBarSettings 
  { 
    get; 
    set; 
  }

  public PresentationSettingsDto? PresentationSettings 
  { 
    get; 
    set; 
  }

  public PrintSettingsDto? PrintSettings 
  { 
    get; 
    set; 
  }

  public ReportSettingsDto? ReportSettings 
  { 
    get; 
    set; 
  }
  
  public FileBrowserSettingsDto? FileBrowserSettings 
  { 
    get; 
    set; 
  }

  public ImageStamperSettingsDto? ImageStamperSettings 
  { 
    get; 
    set; 
  }

  public ProSyncSettingsDto? ProSyncSettings 
  { 
    get; 
    set; 
  }

  /// <summary>
  /// Each entry is written as a SuppressedUpdateVersion element inside the array element.
  /// </summary>
  [XmlArrayItem( "SuppressedUpdateVersion" )]
  public string[]? SuppressedUpdateVersions 
  { 
    get; 
    set; 
  }

  public string? ReleaseTrack 
  { 
    get; 
    set; 
  }

  /// <summary>
  /// The ValueDto properties are applied by CopyTo only when TryGetValue yields a value.
  /// </summary>
  public ValueDto<bool> CheckForUpdatesAtLaunch
  { 
    get; 
    set; 
  }

  public ValueDto<bool> LockPanes
  { 
    get; 
    set; 
  }

  public WorkspaceDto? ActiveWorkspace 
  { 
    get; 
    set; 
  }

  public ValueDto<Extent> MainViewBounds 
  { 
    get; 
    set; 
  }

  public ValueDto<bool> IsMainViewFullScreen 
  { 
    get; 
    set; 
  }

  [XmlArrayItem( "Workspace" )]
  public WorkspaceDto[]? Workspaces 
  { 
    get; 
    set; 
  }

  [XmlArrayItem( "Hotkey" )]
  public CommandHotkeyDto[]? CustomHotkeys 
  { 
    get; 
    set; 
  }

  public ValueDto<float> UIScale 
  { 
    get; 
    set; 
  }

  public ValueDto<bool> ResetUIHardwareAccelerationOnAppFocus 
  { 
    get; 
    set; 
  }

  public ValueDto<bool> IsWorkspaceToolbarVisible 
  { 
    get; 
    set; 
  }

  public ValueDto<bool> IsFullKeyboardNavigationEnabled 
  { 
    get; 
    set; 
  }

  [XmlArrayItem( "Color" )]
  public ValueDto<Color>[]? Colors 
  { 
    get; 
    set; 
  }

  [XmlArrayItem( "RecentCasePath" )]
  public string[]? RecentCasePaths 
  { 
    get; 
    set; 
  }

  public string? TempFolderPath 
  { 
    get; 
    set; 
  }

  public string? SettingsFilePath 
  { 
    get; 
    set; 
  }

  /// <summary>
  /// Holds the notify threshold in seconds, not as a TimeSpan.
  /// </summary>
  public ValueDto<double> SharedCaseActivityNotifyThresholdSeconds 
  { 
    get; 
    set; 
  }

  /// <summary>
  /// Holds all feature flags as one space-separated string.
  /// </summary>
  public StringDto? FeatureFlags 
  { 
    get; 
    set; 
  }

  public ValueDto<LogAspect>[]? DefaultCaseActivityLogAspects 
  { 
    get; 
    set; 
  }


  #endregion

  /// <summary>
  /// Stamped on every DTO this class creates through the base constructor.
  /// </summary>
  private static readonly Version CurrentVersion = new Version( 4, 6, 0 );
  /// <summary>
  /// The lowest stored version whose section DTOs CopyTo will apply.
  /// </summary>
  private static readonly Version MinVersion = new Version( 4, 0, 5 );
}
