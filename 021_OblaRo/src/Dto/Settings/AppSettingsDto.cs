using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics.Rendering;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Themes;

namespace OblaRo.Dto.Settings;

/// <summary>
/// Represents the Design DTO for the <c>AppSettings</c> class (in Foundation).
/// </summary>
[XmlRoot("OblaRoSettings")]
public class AppSettingsDto : RootDto<IAppSettings>
{
  /// <summary>
  /// Written into every settings file this DTO saves; files older than MinVersion still have their
  /// top-level values applied, but their nested feature sections are skipped.
  /// </summary>
  private static readonly Version CurrentVersion = new Version(5, 0, 3);
  private static readonly Version MinVersion    = new Version(4, 0, 5);

  public AppSettingsDto() : base(CurrentVersion) { }

  /// <summary>
  /// Builds the DTO from live settings for saving. Collections that are empty are left null so they
  /// are omitted from the XML, and loading then leaves the destination's existing items in place.
  /// </summary>
  public AppSettingsDto(IAppSettings settings) : base(CurrentVersion)
  {
    MediaBarSettings      = new MediaBarSettingsDto(settings.MediaBar);
    AudioVisualSettings   = new AudioVisualSettingsDto(settings.Audiovisuals);
    DatabaseSettings      = new DatabaseSettingsDto(settings.Database);
    DesignationSettings   = new DesignationSettingsDto(settings.Designations);
    DiagnosticSettings    = new DiagnosticSettingsDto(settings.Diagnostics);
    LicenseSettings       = new LicenseSettingsDto(settings.Licensing);
    PresentationSettings  = new PresentationSettingsDto(settings.Presentation);
    RegistrationSettings  = new RegistrationSettingsDto(settings.MediaRegistration);
    PrintSettings         = new PrintSettingsDto(settings.Printing);
    ExportSettings        = new ExportSettingsDto(settings.Export);
    ImportSettings        = new ImportSettingsDto(settings.Import);
    ReportSettings        = new ReportSettingsDto(settings.Reporting);
    FileBrowserSettings   = new FileBrowserSettingsDto(settings.FileBrowser);
    ImageStamperSettings  = new ImageStamperSettingsDto(settings.ImageStamper);
    ProSyncSettings       = new ProSyncSettingsDto(settings.ProSync);
    SuppressedUpdateVersions    = settings.Updater.SuppressedUpdateVersions.ToArray();
    SeenShowcaseItemIds         = settings.Showcase.SeenItemIds.ToArray();
    LastFeaturedShowcaseItemId  = settings.Showcase.LastFeaturedItemId;
    // Only the first five recent case paths are saved, so a longer list is trimmed on the next
    // save.
    RecentCasePaths       = settings.General.RecentCasePaths.Take(5).ToArray();
    UIScale               = Dto.Create(settings.UserInterface.UIScale);
    ReleaseTrack          = settings.Updater.ReleaseTrack;
    CheckForUpdatesAtLaunch = Dto.Create(settings.Updater.CheckForUpdatesAtLaunch);
    ResetUIHardwareAccelerationOnAppFocus = Dto.Create(settings.UserInterface.ResetUIHardwareAccelerationOnAppFocus);
    IsWorkspaceToolbarVisible = Dto.Create(settings.UserInterface.IsWorkspaceToolbarVisible);
    IsFullKeyboardNavigationEnabled = Dto.Create(settings.UserInterface.IsFullKeyboardNavigationEnabled);
    ShowOnlineHelpLinks    = Dto.Create(settings.UserInterface.ShowOnlineHelpLinks);
    SupportSiteUrl         = settings.UserInterface.SupportSiteUrl;
    GraphicsBackend        = Dto.Create(settings.UserInterface.GraphicsBackend);
    if (settings.UserInterface.ThemeAccents.Any())
    {
      ThemeAccents = settings.UserInterface.ThemeAccents.Select(a => new ThemeAccentDto(a)).ToArray();
      // Saved accents are marked as revision 1. Files without this element load as revision 0, and
      // CopyTo passes that revision to AccentPalette.Current when restoring.
      ThemeAccentsRevision = Dto.Create(1);
    }
    if (settings.UserInterface.ThemeAccentCustomColors.Any())
      ThemeAccentCustomColors = settings.UserInterface.ThemeAccentCustomColors.Select(c => new ThemeAccentDto(c)).ToArray();
    ActiveWorkspace       = WorkspaceDto.Create(settings.UserInterface.ActiveWorkspace);
    if (settings.UserInterface.Workspaces.Any())
      Workspaces          = settings.UserInterface.Workspaces.Select(w => new WorkspaceDto(w)).ToArray();
    if (settings.UserInterface.CustomHotkeys.Any())
      CustomHotkeys       = settings.UserInterface.CustomHotkeys.Select(c => new CommandHotkeyDto(c)).ToArray();
    if (settings.General.DefaultCaseActivityLogAspects.Any())
      DefaultCaseActivityLogAspects = settings.General.DefaultCaseActivityLogAspects.Select(c => Dto.Create(c)).ToArray();
    LockPanes = Dto.Create(settings.UserInterface.LockPanes);

    if (settings.General.Colors.CustomColors.Any())
      CustomColors = settings.General.Colors.CustomColors.SelectToArray(c => Dto.Create(c));
    TempFolderPath = settings.General.TempFolderPath;
    SettingsFilePath = settings.General.SettingsFilePath;
    SharedCaseActivityNotifyThresholdSeconds = Dto.Create(settings.General.SharedCaseActivityNofifyThreshold.TotalSeconds);
    // Flags are joined with single spaces, and CopyTo splits them on spaces, so a flag that
    // contains a space would not survive a round trip.
    FeatureFlags = Dto.Create(settings.General.FeatureFlags.Join(" "));
  }

  /// <summary>
  /// Applies the stored values to the destination. Each value is copied only when it is present, so
  /// settings missing from older files keep the destination's current values.
  /// </summary>
  public override void CopyTo(IAppSettings destination, bool deepCopy = false)
  {
    // Any exception here abandons the rest of the top-level values without reporting it, and the
    // nested sections below are still applied.
    try
    {
      // Upgrades must run before any value is read, because they may rewrite the properties that
      // follow.
      DtoHelper.ApplyUpgrades(this);

      if (DefaultCaseActivityLogAspects.TryGetValues(out var defaultCaseActivityLogAspects))
        destination.General.DefaultCaseActivityLogAspects = defaultCaseActivityLogAspects;

      if (FeatureFlags.TryGetValue(out var featureFlags) && !string.IsNullOrWhiteSpace(featureFlags)) {
        destination.General.FeatureFlags = featureFlags.Split(' ', StringSplitOptions.RemoveEmptyEntries).AsReadOnlyArray();
      }

      // CustomColors takes priority. The legacy Colors list is read only when CustomColors is
      // absent, and the destination's default colours are filtered out of it.
      if (CustomColors.TryGetValues(out var customColors)) {
        destination.General.Colors.CustomColors.SetItems(customColors);
      } else if (Colors.TryGetValues(out var colors) && colors.Count > 0) {
        // Migrating from legacy 'Colors' to 'CustomColors'. Ensure there are no 'default' colors in the list, then
        // move to CustomColors list.
        var defaults = destination.General.Colors.Defaults;
        destination.General.Colors.CustomColors.SetItems(colors.Where(c => !defaults.Contains(c)).ToReadOnly());
      }

      if (!string.IsNullOrWhiteSpace(ReleaseTrack))
        destination.Updater.ReleaseTrack = ReleaseTrack;
      if (CheckForUpdatesAtLaunch.TryGetValue(out var checkForUpdatesAtLaunch))
        destination.Updater.CheckForUpdatesAtLaunch = checkForUpdatesAtLaunch;
      if (UIScale.TryGetValue(out var uiScale))
        destination.UserInterface.UIScale = uiScale;
      if (SuppressedUpdateVersions != null)
        destination.Updater.SuppressedUpdateVersions.SetItems(SuppressedUpdateVersions.ToReadOnly());
      if (SeenShowcaseItemIds != null)
        destination.Showcase.SeenItemIds.SetItems(SeenShowcaseItemIds.ToReadOnly());
      if (!string.IsNullOrWhiteSpace(LastFeaturedShowcaseItemId))
        destination.Showcase.LastFeaturedItemId = LastFeaturedShowcaseItemId;
      if (RecentCasePaths != null)
        destination.General.RecentCasePaths.SetItems(RecentCasePaths.ToReadOnly());
      if (LockPanes.TryGetValue(out var lockPanes))
        destination.UserInterface.LockPanes = lockPanes;
      if (ActiveWorkspace.TryCreate(out var activeWorkspace))
        destination.UserInterface.ActiveWorkspace = activeWorkspace;
      // Passing false appears to control how TryCreateEach handles elements that fail to build;
      // its exact behaviour is defined in that helper.
      if (Workspaces.TryCreateEach(out var workspaces, false))
        destination.UserInterface.Workspaces.SetItems(workspaces);
      if (CustomHotkeys.TryCreateEach(out var customHotkeys, false))
        destination.UserInterface.CustomHotkeys.SetItems(customHotkeys);
      // The saved window placement is applied only when none is set yet and the size is positive.
      // A reload during the same session therefore never moves the window, and a zero or negative
      // size is ignored.
      if (MainViewBounds.TryGetValue(out var mainViewBounds) && Globals.UserInterfaceState.MainWindow == null && (mainViewBounds.Width > 0 && mainViewBounds.Height > 0)) {
        var fullscreen = IsMainViewFullScreen.TryGetValue(out var isfullscreen) && isfullscreen;
        // Bounds are truncated to whole pixels, so 10.7 becomes 10.
        Globals.UserInterfaceState.MainWindow = new WindowPlacement((int)mainViewBounds.X, (int)mainViewBounds.Y, (int)mainViewBounds.Width, (int)mainViewBounds.Height, fullscreen);
      }
      if (ResetUIHardwareAccelerationOnAppFocus.TryGetValue(out var resetUIHardware))
        destination.UserInterface.ResetUIHardwareAccelerationOnAppFocus = resetUIHardware;
      if (IsWorkspaceToolbarVisible.TryGetValue(out var isWorkspaceToolbarVisible))
        destination.UserInterface.IsWorkspaceToolbarVisible = isWorkspaceToolbarVisible;
      if (IsFullKeyboardNavigationEnabled.TryGetValue(out var isFullKeyboardNavigationEnabled))
        destination.UserInterface.IsFullKeyboardNavigationEnabled = isFullKeyboardNavigationEnabled;
      if (ShowOnlineHelpLinks.TryGetValue(out var showOnlineHelpLinks))
        destination.UserInterface.ShowOnlineHelpLinks = showOnlineHelpLinks;
      if (SupportSiteUrl != null)
        destination.UserInterface.SupportSiteUrl = SupportSiteUrl;
      if (GraphicsBackend.TryGetValue(out var graphicsBackend))
        destination.UserInterface.GraphicsBackend = graphicsBackend;
      if (ThemeAccents != null)
      {
        // A missing revision counts as 0, which tells AccentPalette.Current that these colours
        // predate revision tagging.
        var revision = ThemeAccentsRevision.TryGetValue(out var storedRevision) ? storedRevision : 0;
        // Each accent's stored colour is passed through AccentPalette.Current together with its
        // theme and revision before it is applied. Accents whose DTO fails to create are dropped.
        destination.UserInterface.ThemeAccents.SetItems(Accents(ThemeAccents)
          .Select(a => a with { Color = AccentPalette.Current(a.ThemeId, a.Color, revision) })
          .ToList().ToReadOnly());
      }
      if (ThemeAccentCustomColors != null)
        destination.UserInterface.ThemeAccentCustomColors.SetItems(Accents(ThemeAccentCustomColors).ToReadOnly());
      if (!string.IsNullOrWhiteSpace(TempFolderPath))
        destination.General.TempFolderPath = TempFolderPath;
      if (!string.IsNullOrWhiteSpace(SettingsFilePath))
        destination.General.SettingsFilePath = SettingsFilePath;
      // The stored value is in seconds, so 90 becomes a TimeSpan of 1 minute 30 seconds.
      if (SharedCaseActivityNotifyThresholdSeconds.TryGetValue(out var thresholdSeconds))
        destination.General.SharedCaseActivityNofifyThreshold = TimeSpan.FromSeconds(thresholdSeconds);
    }
    catch (Exception) { }

    // don't try to save mismatched settings that can't possibly be upgraded
    if (string.IsNullOrEmpty(Version) || new Version(Version) < MinVersion) return;

    // Nested sections are applied only for files at MinVersion or newer. A section absent from the
    // file is skipped because of the null check.
    ImageStamperSettings?.CopyTo(destination.ImageStamper, false);
    MediaBarSettings?.CopyTo(destination.MediaBar, false);
    AudioVisualSettings?.CopyTo(destination.Audiovisuals, false);
    DatabaseSettings?.CopyTo(destination.Database, false);
    DesignationSettings?.CopyTo(destination.Designations, false);
    DiagnosticSettings?.CopyTo(destination.Diagnostics, false);
    PresentationSettings?.CopyTo(destination.Presentation, false);
    RegistrationSettings?.CopyTo(destination.MediaRegistration, false);
    PrintSettings?.CopyTo(destination.Printing, false);
    ExportSettings?.CopyTo(destination.Export, false);
    ImportSettings?.CopyTo(destination.Import, false);
    LicenseSettings?.CopyTo(destination.Licensing, false);
    ReportSettings?.CopyTo(destination.Reporting, false);
    FileBrowserSettings?.CopyTo(destination.FileBrowser, false);
    ProSyncSettings?.CopyTo(destination.ProSync, false);
  }

  /// <summary>
  /// AudioVisual settings DTO
  /// </summary>
  public AudioVisualSettingsDto AudioVisualSettings { get; set; }

  /// <summary>
  /// Database settings DTO
  /// </summary>
  public DatabaseSettingsDto DatabaseSettings { get; set; }

  /// <summary>
  /// Designation settings DTO
  /// </summary>
  public DesignationSettingsDto DesignationSettings { get; set; }

  /// <summary>
  /// Diagnostic settings DTO
  /// </summary>
  public DiagnosticSettingsDto DiagnosticSettings { get; set; }

  /// <summary>
  /// Export settings DTO
  /// </summary>
  public ExportSettingsDto ExportSettings { get; set; }

  /// <summary>
  /// Image writer settings DTO
  /// </summary>
  public ImageWriterSettingsDto ImageWriterSettings { get; set; }

  /// <summary>
  /// Import settings DTO
  /// </summary>
  public ImportSettingsDto ImportSettings { get; set; }

  /// <summary>
  /// License settings DTO
  /// </summary>
  public LicenseSettingsDto LicenseSettings { get; set; }

  /// <summary>
  /// Registration settings DTO
  /// </summary>
  public RegistrationSettingsDto RegistrationSettings { get; set; }

  /// <summary>
  /// MediaBar settings DTO
  /// </summary>
  public MediaBarSettingsDto MediaBarSettings { get; set; }

  /// <summary>
  /// Presentation settings DTO
  /// </summary>
  public PresentationSettingsDto PresentationSettings { get; set; }

  /// <summary>
  /// Print settings DTO
  /// </summary>
  public PrintSettingsDto PrintSettings { get; set; }

  /// <summary>
  /// Report settings DTO
  /// </summary>
  public ReportSettingsDto ReportSettings { get; set; }

  /// <summary>
  /// FileBrowser settings DTO
  /// </summary>
  public FileBrowserSettingsDto FileBrowserSettings { get; set; }

  /// <summary>
  /// ImageStamper settings DTO
  /// </summary>
  public ImageStamperSettingsDto ImageStamperSettings { get; set; }

  /// <summary>
  /// ProSync settings DTO
  /// </summary>
  public ProSyncSettingsDto ProSyncSettings { get; set; }

  /// <summary>
  /// A list of update versions that the user has selected to "Remind me never" for.
  /// </summary>
  [XmlArrayItem("SuppressedUpdateVersion")]
  public string[] SuppressedUpdateVersions { get; set; }

  /// <summary>
  /// The release track (Stable, Beta, Development) the user receives updates on.
  /// </summary>
  public string ReleaseTrack { get; set; }

  /// <summary>
  /// Whether the app silently checks for updates a few seconds after launch. Missing in settings
  /// files saved before this feature, so use a nullable wrapper.
  /// </summary>
  public ValueDto<bool> CheckForUpdatesAtLaunch { get; set; }

  /// <summary>
  /// Showcase item Ids the user has already read - used to surface a new-content badge on the
  /// Showcase menu.
  /// </summary>
  [XmlArrayItem("SeenShowcaseItemId")]
  public string[] SeenShowcaseItemIds { get; set; }

  /// <summary>
  /// Id of the last featured Showcase item shown so consecutive runs don't repeat the same one.
  /// </summary>
  public string LastFeaturedShowcaseItemId { get; set; }

  /// <summary>
  /// Indicates whether to disable docking in the UI.
  /// </summary>
  /// <remarks>
  /// This is only serialized for backwards compatibility. Users are no longer able to toggle panes individually.
  /// </remarks>
  public ValueDto<bool> LockPanes { get; set; }

  /// <summary>
  /// Last active workspace DTO
  /// </summary>
  public WorkspaceDto ActiveWorkspace { get; set; }

  /// <summary>
  /// The last known main view bounds
  /// </summary>
  public ValueDto<Extent> MainViewBounds { get; set; }

  /// <summary>
  /// Remembers if the user had the main window as full screen
  /// </summary>
  public ValueDto<bool> IsMainViewFullScreen { get; set; }

  /// <summary>
  /// List of known workspace DTO's
  /// </summary>
  [XmlArrayItem("Workspace")]
  public WorkspaceDto[] Workspaces { get; set; }

  /// <summary>
  /// List of custom keyboard hotkeys.
  /// </summary>
  [XmlArrayItem("Hotkey")]
  public CommandHotkeyDto[] CustomHotkeys { get; set; }

  /// <summary>
  /// The UI Scale setting.
  /// </summary>
  public ValueDto<float> UIScale { get; set; }

  /// <summary>
  /// Serialized ResetUIHardwareAccelerationOnAppFocus setting.
  /// </summary>
  public ValueDto<bool> ResetUIHardwareAccelerationOnAppFocus { get; set; }

  /// <summary>Serialized IsWorkspaceToolbarVisible setting.</summary>
  public ValueDto<bool> IsWorkspaceToolbarVisible { get; set; }

  /// <summary>Serialized IsFullKeyboardNavigationEnabled setting.</summary>
  public ValueDto<bool> IsFullKeyboardNavigationEnabled { get; set; }

  /// <summary>Serialized show online help links preference.</summary>
  public ValueDto<bool> ShowOnlineHelpLinks { get; set; }

  /// <summary>Base URL for the support site opened from Help menu links.</summary>
  public string SupportSiteUrl { get; set; }

  /// <summary>Graphics rendering backend request.</summary>
  public ValueDto<GlBackendRequest> GraphicsBackend { get; set; }

  /// <summary>
  /// Skips any DTO that fails TryCreate, so one malformed entry does not discard the whole list. An
  /// empty input gives an empty list.
  /// </summary>
  private static List<ThemeAccent> Accents(ThemeAccentDto[] dtos)
  {
    var result = new List<ThemeAccent>();
    foreach (var dto in dtos)
      if (dto.TryCreate(out var accent)) result.Add(accent);
    return result;
  }

  /// <summary>
  /// Primary Accent theme colors (one per host theme)
  /// </summary>
  [XmlArrayItem("Color")]
  public ThemeAccentDto[] ThemeAccents { get; set; }

  /// <summary>
  /// AccentPalette revision the stored ThemeAccents were tuned for
  /// </summary>
  public ValueDto<int> ThemeAccentsRevision { get; set; }

  /// <summary>
  /// Secondary Accent theme colors
  /// </summary>
  [XmlArrayItem("Color")]
  public ThemeAccentDto[] ThemeAccentCustomColors { get; set; }

  /// <summary>
  /// The color theme.
  /// </summary>
  /// <remarks>
  /// This is only serialized for backwards compatibility
  /// </remarks>
  [XmlArrayItem("Color")]
  public ValueDto<Color>[] Colors { get; set; }

  /// <summary>
  /// The custom color theme.
  /// </summary>
  [XmlArrayItem("Color")]
  public ValueDto<Color>[] CustomColors { get; set; }

  /// <summary>
  /// A list of recently used case paths.
  /// </summary>
  [XmlArrayItem("RecentCasePath")]
  public string[] RecentCasePaths { get; set; }

  /// <summary>
  /// The path of the temp folder.
  /// </summary>
  public string TempFolderPath { get; set; }

  /// <summary>
  /// The default settings file path (for new cases).
  /// </summary>
  public string SettingsFilePath { get; set; }

  /// <summary>
  /// The activity notification threshold setting.
  /// </summary>
  public ValueDto<double> SharedCaseActivityNotifyThresholdSeconds { get; set; }

  /// <summary>
  /// Feature flags
  /// </summary>
  public StringDto FeatureFlags { get; set; }

  /// <summary>
  /// Default case activity log aspects.
  /// </summary>
  public ValueDto<LogAspect>[] DefaultCaseActivityLogAspects { get; set; }
}
