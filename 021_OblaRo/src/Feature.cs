namespace OblaRo;

/// <summary>
/// Defines features that can be enabled or disabled for the application.
/// </summary>
public enum Feature
{
    /// <summary>
    /// The Obsidian project suite.
    /// </summary>
    Obsidian,

    /// <summary>
    /// Online functionality to provide a way to submit information to OblaRo when connected to the Internet.
    /// </summary>
    Contact_Online,

    /// <summary>
    /// Dynamic help links online resources which check for active content, and can display helpful
    /// fallback information such as offline content or IT / cybersecurity message explaining online resource access
    /// is disabled.
    /// </summary>
    HelpLinks_OnlineDynamic,

    /// <summary>
    /// Static URLs to online resources which assume they are always available.
    /// </summary>
    HelpLinks_OnlineStatic,

    /// <summary>
    /// Licensing support for the emergency offline (EO) product licensing version.
    /// </summary>
    Licensing_Provider_OfflineEmergency,

    /// <summary>
    /// The <c>OCLic</c> client, used as the primary licensing mechanism for the desktop application.
    /// </summary>
    Licensing_Provider_OcLic,

    /// <summary>
    /// Licensing support for the solo offline product licensing version.
    /// </summary>
    Licensing_Provider_SoloOffline,

    /// <summary>
    /// Licensing support for the solo online product licensing version.
    /// </summary>
    Licensing_Provider_SoloOnline,

    /// <summary>
    /// Members have no explicit values, so each value is its position. Obsidian is 0 and
    /// Licensing_ShowLicensee is 8. Adding or reordering members renumbers every later one, which
    /// would change any stored numeric value.
    /// </summary>
    Licensing_ShowLicensee,

    /// <summary>
    /// Named model masking.
    /// </summary>
    Models,

    /// <summary>
    /// The extensions framework, which allows extensions to be implemented to control both the user interface and the
    /// underlying application.
    /// </summary>
    Extensions,

    /// <summary>
    /// Extensions_Mcp is 11, directly after Extensions at 10.
    /// </summary>
    Extensions_Mcp,

    /// <summary>
    /// The visual pointer magnifier.
    /// </summary>
    PointerEffects_Magnifier_GlassAppearance,

    /// <summary>
    /// The ProSync transcript syncher system.
    /// </summary>
    ProSync,

    /// <summary>
    /// ProSync - QC tool used to clean up transcript data and prep it for syncing.
    /// </summary>
    ProSync_QCTool,

    /// <summary>
    /// ProSync - Advanced settings.
    /// </summary>
    ProSync_AdvancedSettings,

    /// <summary>
    /// ProSync - Queuing capabilities.
    /// </summary>
    ProSync_Queue,

    /// <summary>
    /// Online Showcase where electronic trial exhibits and discovery records can be displayed, and everyone reads off
    /// of the same computer.
    /// </summary>
    Showcase_Online,

    /// <summary>
    /// The snappy highlights user functionality.
    /// </summary>
    SnappyHighlights,

    /// <summary>
    /// The unified search framework, which allows different providers to be used to perform application-wide searches.
    /// </summary>
    UnifiedSearch,

    /// <summary>
    /// The development / diagnostic help index from the unified search framework. When enabled, this index will display
    /// debug and diagnostic properties for items, such as features and functions, matching a given search term.
    /// </summary>
    UnifiedSearch_HelpIndex,

    /// <summary>
    /// The application-wide suggestion index from the unified search framework, which can provide
    /// suggested results matching a given search term.
    /// </summary>
    UnifiedSearch_Suggestions,

    /// <summary>
    /// Diagnostic telemetry.
    /// </summary>
    Telemetry_Diagnostic,

    /// <summary>
    /// Error reporting and telemetry.
    /// </summary>
    Telemetry_ErrorReporting,

    /// <summary>
    /// Feedback telemetry.
    /// </summary>
    Telemetry_Feedback,

    /// <summary>
    /// The timelines user functionality.
    /// </summary>
    Timelines,

    /// <summary>
    /// Rosetta text data, transcript playback to easily see the transcript text and OblaRo information.
    /// </summary>
    Transcripts_Rosetta,

    /// <summary>
    /// The ability to determine if the application is out-of-date and whether or not an update is available.
    /// </summary>
    Updates_Online,

    /// <summary>
    /// The ability to choose from multiple application user interface visualizations.
    /// </summary>
    UI_Themes,

    /// <summary>
    /// Provides a "dark mode" toggle button, which can interchangeably switch between light and dark themes as
    /// determined by the application.
    /// </summary>
    UI_Themes_DarkModeToggle,

    /// <summary>
    /// The diagnostic monkey view, a random-action stress run over the open case.
    /// </summary>
    Monkey
}
