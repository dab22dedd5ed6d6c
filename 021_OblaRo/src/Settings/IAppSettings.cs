/*
 * Root contract for application settings: loading and saving, defaults, copying and cloning, and
 * one settings group per area of the app. Each group is get-only, so callers change values inside
 * a group rather than replace it. Being an IObservableObject lets views observe the root.
 */
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Settings;

public interface IAppSettings : ICopyable<IAppSettings>, ICanClone<IAppSettings>, IObservableObject
{
    /// <summary>
    /// LoadDefaults is asynchronous, while SetDefaults is its synchronous counterpart.
    /// </summary>
    Task LoadDefaults();
    void SetDefaults();
    /// <summary>
    /// The overloads without a path use a location chosen by the implementation.
    /// </summary>
    Task Load();
    Task Load(string path);
    Task Save();
    Task Save(string path);
    IAppSettings CloneEmpty();

    AudiovisualSettings    Audiovisuals       { get; }
    DatabaseSettings       Database           { get; }
    DesignationSettings    Designations       { get; }
    DiagnosticSettings     Diagnostics        { get; }
    ExportSettings         Export             { get; }
    ImportSettings         Import             { get; }
    LicenseSettings        Licensing          { get; }
    MediaBarSettings       MediaBar           { get; }
    PresentationSettings   Presentation       { get; }
    PrintSettings          Printing           { get; }
    RegistrationSettings   MediaRegistration  { get; }
    ReportSettings         Reporting          { get; }
    ProSyncSettings       ProSync           { get; }
    ShowcaseSettings       Showcase           { get; }
    FileBrowserSettings    FileBrowser        { get; }
    ImageStamperSettings   ImageStamper       { get; }
    GeneralSettings        General            { get; }
    UpdaterSettings        Updater            { get; }
    UserInterfaceSettings  UserInterface      { get; }
}
