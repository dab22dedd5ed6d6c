using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Each import carries its own IImportContext, which bundles the services and settings the import
/// works with.
/// </summary>
public interface IImport
{
    Task Import(IExecutionStatus status);
    IImportContext ImportContext { get; }
    string DisplayName { get; }
}

public interface IImportContext
{
    /// <summary>
    /// The result is an IdImportStatus. Each completed resolution pairs Flag_Import or
    /// Flag_DoNotImport with a reason flag.
    /// </summary>
    Task<IdImportStatus> ConfirmId(Models.IL1Media record);
    ViewModels.IO.IImportPackageViewModel CreatePackageImportDialog();
    IReadOnlyArray<IImport> CreateImports(
        ImportFormat format,
        IReadOnlyArray<string> paths,
        Models.IParentRecord parent);
    Task Import(IReadOnlyArray<IImport> imports, IExecutionStatus status);

    /// <summary>
    /// Typed as IdImportStatus, so it holds the same flag combinations that ConfirmId returns.
    /// </summary>
    IdImportStatus IdConflictHandlingMode { get; set; }
    ImportedMediaRemapping FoundMediaRemapping { get; set; }
    ImportedMediaAssociation FoundCaseMediaAssociation { get; set; }
    OblaRo.Transcripts.ITranscriptToolkit TranscriptToolkit { get; }
    Services.INavigationService NavigationService { get; }
    Services.IBatesNumberingService BatesService { get; }
    IFileManager FileManager { get; }
    Data.IRepository Repository { get; }
    Media.IMediaProvider MediaProvider { get; }
    Media.IMediaContext MediaContext { get; }
    Commands.ICommandManager CommandManager { get; }
    Services.ICasePaths CasePaths { get; }
    Media.IAudiovisualProbe AudiovisualProbe { get; }
    Settings.ImportSettings Settings { get; }
    Settings.IAppSettings AppSettings { get; }
    Services.IMediaRegistrar MediaRegistrar { get; }
}

/// <summary>
/// Single Flag_ bits are building blocks. A completed resolution always sets exactly one of
/// Flag_Import or Flag_DoNotImport.
/// </summary>
[Flags]
public enum IdImportStatus
{
    /// <summary>
    /// Zero means HasFlag(Unspecified) is true for every value, so test for it with equality.
    /// </summary>
    Unspecified = 0,
    #region Flags
    Flag_Import = 1 << 0,
    Flag_DoNotImport = 1 << 1,
    Flag_UserCancelled = 1 << 4,
    Flag_MatchesExisting = 1 << 5,
    Flag_CreateBackup = 1 << 6,
    Flag_UsingOriginalId = 1 << 7,
    Flag_UsingUpdatedId = 1 << 8,
    #endregion Flags
    #region Completed Resolutions
    DoNotImport_UserCancelled = Flag_DoNotImport | Flag_UserCancelled,
    DoNotImport_MatchesExisting = Flag_DoNotImport | Flag_MatchesExisting,
    Import_UsingOriginalId_WithoutBackup = Flag_Import | Flag_UsingOriginalId,
    /// <summary>
    /// This is the WithoutBackup value plus Flag_CreateBackup.
    /// HasFlag(Import_UsingOriginalId_WithoutBackup) therefore also matches the backup variant.
    /// </summary>
    Import_UsingOriginalId_WithBackup = Flag_Import | Flag_UsingOriginalId | Flag_CreateBackup,
    Import_UsingUpdatedId = Flag_Import | Flag_UsingUpdatedId,
    #endregion Completed Resolutions
}

/// <summary>
/// Defines behavior for when an incoming ID does not match any record already in the database.
/// </summary>
public enum ImportMode
{
    CreateNew,
    UpdateIfExisting,
    UpdateWithBackup,
}

/// <summary>
/// Defines behavior when the importer finds media by name in the import folder even when the
/// database or (for .ocpkg imports) the container lists a MediaPath that is different.
/// </summary>
public enum ImportedMediaRemapping
{
    /// <summary>
    /// Zero is the enum default, so an unset setting reads as Unspecified.
    /// </summary>
    Unspecified = 0,

    IgnoreMediaFoundInImportFolder = 1,

    /// <summary>If match is found in the folder named in the package as the import folder, then the
    /// media is copied to the new location if the file was not found there (or more accurately, a
    /// filename match could not be found there), regardless of whether a match was found in the
    /// import folder.</summary>
    /// <remarks>If the match was found in the current working folder, it uses that copy and does not
    /// overwrite it with the one from the original import folder. If the destination file exists
    /// in either location but is different, it is renamed to a "backup" name.</remarks>
    CopyMediaFoundInImportFolder = 2,
}

/// <summary>
/// Bits 0 to 13 name the file format and bits 14 to 25 name the content type. A concrete value
/// combines one of each, as the named combinations below do.
/// </summary>
[Flags]
public enum ImportFormat
{
    Unknown = 0,
    /// <summary>
    /// 0x3FFF covers bits 0 to 13. For example, TranscriptsAsXml &amp; Mask_AsFormat gives AsXml.
    /// </summary>
    Mask_AsFormat = 0x3FFF,
    AsText = 1 << 0,
    AsTextMap = 1 << 1,
    AsXml = 1 << 2,
    AsPackage = 1 << 3,
    AsSanction = 1 << 4,
    AsCms = 1 << 5,
    AsWord = 1 << 6,
    AsSubRip = 1 << 7,

    /// <summary>
    /// 0x3FFC000 covers bits 14 to 25. For example, TranscriptsAsXml &amp; Mask_Type gives
    /// Transcripts. Bits 23 to 25 have no type yet.
    /// </summary>
    Mask_Type = 0x3FFC000,
    MediaNames = 1 << 14,
    MediaBatesNumbers = 1 << 15,
    DesignationScripts = 1 << 16,
    MediaScripts = 1 << 17,
    Notebooks = 1 << 18,
    Treatments = 1 << 19,
    Transcripts = 1 << 20,
    TimelineScripts = 1 << 21,
    Clips = 1 << 22,

    ClipsAsText = AsText | Clips,
    MediaNamesAsText = AsText | MediaNames,
    MediaBatesNumbersAsText = AsText | MediaBatesNumbers,
    DesignationScriptsAsText = AsText | DesignationScripts,
    DesignationScriptsTextMap = AsTextMap | DesignationScripts,
    DesignationScriptsAsXml = AsXml | DesignationScripts,

    MediaScriptsAsText = AsText | MediaScripts,
    MediaScriptsAsXml = AsXml | MediaScripts,
    TimelineScriptsAsText = AsText | TimelineScripts,
    TimelineScriptsAsXml = AsXml | TimelineScripts,
    NotebooksAsText = AsText | Notebooks,
    NotebooksAsXml = AsXml | Notebooks,
    NotebooksAsPackage = AsPackage | Notebooks,
    TreatmentsAsXml = AsXml | Treatments,
    TreatmentsAsPackage = AsPackage | Treatments,
    TranscriptsAsSanction = AsSanction | Transcripts,
    TranscriptsAsCms = AsCms | Transcripts,
    TranscriptsAsText = AsText | Transcripts,
    TranscriptsAsXml = AsXml | Transcripts,
    TranscriptsAsWord = AsWord | Transcripts,
    TranscriptsAsSubRip = AsSubRip | Transcripts,

    /// <summary>
    /// Sets AsPackage together with every type bit, so it spans several types. Test against it with
    /// a bitwise AND, because HasFlag would require all twelve type bits.
    /// </summary>
    AnyAsPackage = AsPackage | Mask_Type,
}
