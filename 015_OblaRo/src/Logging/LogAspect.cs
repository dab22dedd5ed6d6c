using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Logging;

/// <summary>
/// A hierarchy of aspects that can be logged.
/// </summary>
public enum LogAspect
{
   /// <summary>
   /// Miscellaneous aspects that aren't one of the individual aspects below.
   /// </summary>
   Other,

   /// <summary>
   /// Startup, data loading, UI creation, feature initialization.
   /// </summary>
   App_Lifecycle,

   /// <summary>
   /// App-level success/failure/warning occurrences..
   /// </summary>
   App_Events,

   /// <summary>
   /// Toasts, banners, alerts.
   /// </summary>
   App_Notification,

   /// <summary>
   /// Main UI responsiveness, rendering stalls.
   /// </summary>
   App_Performance,

   /// <summary>
   /// Checking for, downloading, or installing the MSIX, or any other off-device updates.
   /// </summary>
   App_Update,


   // START Prefix: Case_
   /// <summary>
   /// Case creation, modification, deletion.
   /// </summary>
   Case_Lifecycle,

   // START Prefix: Command_

   /// <summary>
   /// All command events.
   /// </summary>
   Command_Execution,

   /// <summary>
   /// Keyboard shortcuts.
   /// </summary>
   Command_Hotkey,

   // START Prefix: Designations_
   /// <summary>
   /// General designations tuning.
   /// </summary>
   Designations_Tuning,

   /// <summary>
   /// Last autocorrect action.
   /// </summary>
   Designations_Wizardry,

   // START Prefix: Devices_
   /// <summary>
   /// Detection and enumeration.
   /// </summary>
   Devices_Enumeration,

   // START Prefix: Drag
   /// <summary>
   /// Drag and drop.
   /// </summary>
   DragAndDrop,

   // START Prefix: Drawing_

   /// <summary>
   /// Shadows, blur, glass, DWM.
   /// </summary>
   Drawing_Effects,

   /// <summary>
   /// Click handling, manipulations, pointer tracking.
   /// </summary>
   Drawing_Interaction,

   /// <summary>
   /// Layering, z-order, measure/arrange passes.
   /// </summary>
   Drawing_Layout,

   /// <summary>
   /// Drawing primitives, backend calls, redraw calls.
   /// </summary>
   Drawing_Render,

   /// <summary>
   /// Fades, animations, transitions.
   /// </summary>
   Drawing_Transition,

   // START Prefix: Experimental_
   /// <summary>
   /// Try out new features that may not be permanent or even stable.
   /// </summary>
   Experimental_Timelines,

   // START Prefix: FileExplorer_
   /// <summary>
   /// File system structure changes and updates.
   /// </summary>
   FileExplorer_LoadFolderContents,

   // START Prefix: Guard_
   /// <summary>
   /// User-level oversights.
   /// </summary>
   Guard_AssertionFailures,

   /// <summary>
   /// Internal/implementation errors.
   /// </summary>
   Guard_Debug,

   /// <summary>
   /// Exceptions that were thrown and encountered by application code.
   /// </summary>
   Guard_ThrownErrors,

   /// <summary>
   /// Exceptions that escaped to the outside such as the WPF dispatcher unhandled
   /// exception, AppDomain unhandled exception, etc.
   /// </summary>
   Guard_UnhandledErrors,

   // START Prefix: IO_
   /// <summary>
   /// Copy/paste, clipboard formats.
   /// </summary>
   IO_Clipboard,

   /// <summary>
   /// SQLite.
   /// </summary>
   IO_Database,

   /// <summary>
   /// Exporting timelines, transcripts, media, Outlook, or any other type of document.
   /// </summary>
   IO_Export,

   /// <summary>
   /// Files and directories.
   /// </summary>
   IO_Filesystem,

   /// <summary>
   /// Importing records, media, tags, timelines, profiles, case info.
   /// </summary>
   IO_Import,

   /// <summary>
   /// PDF parsing - OutlineBuilder, text extraction, OCR.
   /// </summary>
   IO_PdfRead,

   /// <summary>
   /// Encoding/decoding.
   /// </summary>
   IO_Serializer,

   // START Prefix: Licensing_
   /// <summary>
   /// Installation ID.
   /// </summary>
   Licensing_Activation,

   /// <summary>
   /// Preferences UI.
   /// </summary>
   Licensing_Options,

   /// <summary>
   /// Validating the license key for the correct subscription and edition.
   /// </summary>
   Licensing_Validation,

   /// <summary>
   /// Messages marked for/involving localization.
   /// </summary>
   Localization,

   /// <summary>
   /// The "Log/ folder" (this type of messages currently goes to the Recent Log widget).
   /// </summary>
   Log,

   // START Prefix: MediaTree_
   MediaTree_Load,

   /// <summary>
   /// Options for the media tree.
   /// </summary>
   MediaTree_Options,

   /// <summary>
   /// Searching within the media tree.
   /// </summary>
   MediaTree_Search,

   /// <summary>
   /// Sidebar that hosts the media tree.
   /// </summary>
   MediaTree_Sidebar,

   // START Prefix: Media_
   /// <summary>
   /// Playback, audio actions (start, stop, etc.), fired playback events (sound children).
   /// </summary>
   Media_Annotations,

   /// <summary>
   /// Choosing recording motion device or microphone when starting a media encode
   /// </summary>
   Media_AvEncoding,

   /// <summary>
   /// Messages relating to leader/trailer editing and media annotations
   /// </summary>
   Media_Editing,

   /// <summary>
   /// Pre-roll and post-roll countdowns, leader/trailer messages.
   /// </summary>
   Media_Lifecycle,

   /// <summary>
   /// Playback, rate, loop, stream open, stop.
   /// </summary>
   Media_Playback,

   /// <summary>
   /// Duration extraction, codec probing, RIFF chunk reading, audio format detection.
   /// </summary>
   Media_Probe,

   /// <summary>
   /// Accepting the |Media::N::Register::Bookmarks has been deleted| prompt dialog for media registration updates.
   /// </summary>
   Media_Registration,

   /// <summary>
   /// Menu and navigation events.
   /// </summary>
   Navigation,

   /// <summary>
   /// Save settings to preferences file.
   /// </summary>
   Preferences_Save,

   /// <summary>
   /// Fullscreen, monitor routing, entering/exiting fullscreen, opening/closing taking modes
   /// </summary>
   Presentation_DisplaySetup,

   // START Prefix: Presentation_Scene_
   /// <summary>
   /// Play scene, stop scene, scrubbing.
   /// </summary>
   Presentation_Scene_Playback,

   /// <summary>
   /// Presentation modes in general.
   /// </summary>
   Presentation_Modes,

   /// <summary>
   /// Printing, print transcript, etc.
   /// </summary>
   Printing,

   // START Prefix: Record_
   /// <summary>
   /// Record selection.
   /// </summary>
   Record_Select,

   /// <summary>
   /// Record creation.
   /// </summary>
   Record_Create,

   /// <summary>
   /// Record deletion.
   /// </summary>
   Record_Delete,

   /// <summary>
   /// State changes.
   /// </summary>
   Record_State,

   /// <summary>
   /// Record updates.
   /// </summary>
   Record_Update,

   /// <summary>
   /// Generating and opening etc etc.
   /// </summary>
   Reports,

   /// <summary>
   /// Preferences, random settings.
   /// </summary>
   Settings,

   /// <summary>
   /// Line intersection, region overlap, hit testing.
   /// </summary>
   Spatial_GeometryOperation,

   /// <summary>
   /// Enabled/disabled state, status messages, last-known state.
   /// </summary>
   StatusBar,

   /// <summary>
   /// Open parallel thread(s) and stuff.
   /// </summary>
   Tasks_BackgroundOperation,

   /// <summary>
   /// Starting, finishing and cancelling tasks, as opposed to the work they do in the background.
   /// </summary>
   Tasks_Lifecycle,

   /// <summary>
   /// Crash detection, exception capture metadata, and network failures sent to the telemetry host.
   /// </summary>
   Telemetry_Diagnostic,

   /// <summary>
   /// Exporting device info, build version, logs, red dot indicator of new feedback to pull from external service, thumbs up/thumbs down ratings, emails, and bug reports.
   /// </summary>
   Telemetry_Feedback,

   /// <summary>
   /// Locks, semaphores, deadlocks, concurrency protection.
   /// </summary>
   Threading_ReadWriteLock,

   /// <summary>
   /// Spell checker, phonetic corrections, spell fixes, entire message changes.
   /// </summary>
   Transcript_ReplaceText,

   /// <summary>
   /// Correlate and compare event times.
   /// </summary>
   Transcript_Synching,

   /// <summary>
   /// Undo/redo.
   /// </summary>
   UndoRedo,

   /// <summary>
   /// Search.
   /// </summary>
   UnifiedSearch,

   /// <summary>
   /// Binding and SetValue calls.
   /// </summary>
   View_Binding,

   /// <summary>
   /// Creation, tracking, closing, navigation, indexing, translating.
   /// </summary>
   View_Lifecycle,

   /// <summary>
   /// Selection events.
   /// </summary>
   View_Selection,

   // START Prefix: ViewModel_

   /// <summary>
   /// Events that invoke a command on a view's "Model" object.
   /// </summary>
   ViewModel_Interaction,

   /// <summary>
   /// Events that involve observing relationships between hierarchical tree elements.
   /// </summary>
   ViewModel_Hierarchy,

   /// <summary>
   /// Events that track the creation and deletion of hierarchical tree elements.
   /// </summary>
   ViewModel_Lifecycle,

   /// <summary>
   /// Events that track the selection of hierarchical tree elements.
   /// </summary>
   ViewModel_Selection,

   /// <summary>
   /// Open/close/focus/resize.
   /// </summary>
   Workspaces,

   // The aspects the other parts log under by their own names, each its own umbrella.
   Account, All, Animation, AppState, Application, Audiovisual, Authorization, Cancel, Case,
   CommandInvocations, Commands, Composition, ControlException, ControlTracing, Data, DataExchange, Database,
   Default, DefaultErrorHandling, DelegateHandler, Designations, Device, Display, Displays, DragDrop,
   Drawing, DrawingModel, ExceptMessage, Exception, Exceptional, Export, Extension, FileIO, FileSystem,
   Files, FireAndForget, Graphics, Hardware, HighlightSnap, Hotkeys, Import, Initialization, Interface,
   License, Licensing, LifeCycle, Lifecycle, LogOnly, Media, MediaRegistration, MediaTree, Menu, Messaging,
   Notebooks, Placement, Platform, Playback, Plugin, Plugins, Preferences, Presentation, ProSync,
   RecordInsert, RecordUpdate, RecordsChanged, RecordsCreated, RecordsDeleted, Render, Rendering, Runtime,
   Scene, Script, Search, Section, Session, Startup, SuppressedException, System, SystemGraphics, SystemInfo, SystemMessages,
   ThemeVisualStudio, ThreadPool, Threading, TranscriptHandling, Transcription, TreeView, UI, UISystemHost,
   Ui, Unexpected, Updates, User, UserInterface, View, ViewModel, Viewer, Windowing, Workspace, Wpf
}
