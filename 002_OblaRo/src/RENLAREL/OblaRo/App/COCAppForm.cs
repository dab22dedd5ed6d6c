/*
 * Main window of the application and its entry point. Main keeps a single running instance, shows
 * a splash screen and runs the form. The constructor builds settings, views, database, versions,
 * workspace, toolbars and the updates manager in a fixed order, and times each step through
 * m_sysEventTrigger. The splash screen and the form copy each other's minimized state, and OnLoad
 * installs message filters before it queues OnLoadComplete to run later on the UI thread. Closing,
 * disposal and CloseCase take down the case database and views, while GetCommandEnabled decides
 * which commands are available from the database, clipboard, updates and activation state.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Infragistics;
using Infragistics.Win.AppStyling;
using Infragistics.Win.AppStyling.Runtime;
using Infragistics.Win.Printing;
using Infragistics.Win;

using Infragistics.Win.UltraWinToolTip;
using Infragistics.Win.UltraWinTree;
using Infragistics.Win.UltraWinTabControl;
using Infragistics.Win.UltraWinTabbedMdi;
using Infragistics.Win.UltraWinExplorerBar;
using Infragistics.Win.UltraWinDock;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Win.UltraWinListView;
using Infragistics.Win.Office2007ColorTable;


using RENLAREL.OblaRo.Admin;
using RENLAREL.OblaRo.Base.Views;
using RENLAREL.OblaRo.Base.Views.NoteViews;
using RENLAREL.OblaRo.Base.Views.PropertiesViews;
using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.CSLib.Xml;
using RENLAREL.OblaRo.Win32;
using OblaRo.Core.BackgroundProcessing;

using RENLAREL.OblaRo.Database;
using RENLAREL.OblaRo.Views;
using RENLAREL.OblaRo.Boxes;
using RENLAREL.OblaRo.BaseViews;
using RENLAREL.OblaRo.Reports;

namespace RENLAREL.OblaRo.App
{
   /// <summary>
   /// Summary description for COCAppForm.
   /// </summary>
   public partial class COCAppForm : System.Windows.Forms.Form
   {
      private const string  APP_SETTINGS_FILENAME            = "oblaro.xml";
      private const string  APP_ADD_MEDIA_WORKSPACE_FILENAME = "Add Media.uws";
      private const string  APP_STARTUP_WORKSPACE_FILENAME   = "oblaro_startup";
      private const string  APP_ONLINE_UPDATES_FOLDER        = @"_online_updates\";
      private const string  APP_UPDATES_INSTALLER_FILENAME   = "oc_updater.exe";

      private const string  OBLARO_LIVE_KEYBOARD_HELP_FILENAME = "oblaro_keyboard.html";

      /// <summary>
      /// Equals the count of the Workspace1 to Workspace16 commands that GetCommandEnabled enables
      /// once the app is activated.
      /// </summary>
      private const int     APP_MAX_WORKSPACE_MENU_ENTRIES   = 16;

      private const int     APP_TOOLBAR_IMAGE_HIDE_WORKSPACE_BAR = 0;
      private const int     APP_TOOLBAR_IMAGE_SHOW_WORKSPACE_BAR = 1;

      /// <summary>
      /// Some of these keys match EAppCommands member names exactly (FindWorkspace, SaveWorkspace,
      /// GoLive, BackgroundQueueErrors, ImportMenu, ExportMenu), so GetCommand turns those strings
      /// into those commands; renaming either side breaks the match and GetCommand returns Invalid.
      /// </summary>
      private const string  APP_ULTRA_KEY_MENU_BAR           = "MainMenu";
      private const string  APP_ULTRA_KEY_WORKSPACE_BAR      = "WorkspaceBar";
      private const string  APP_ULTRA_KEY_CUSTOM_WORKSPACE_MENU = "CustomWorkspaceMenu";
      private const string  APP_ULTRA_KEY_FIND_WORKSPACE_TOOL = "FindWorkspace";
      private const string  APP_ULTRA_KEY_SAVE_WORKSPACE_TOOL = "SaveWorkspace";

      private const string  APP_ULTRA_KEY_BACKGROUND_QUEUE_MENU   = "BackgroundQueueMenu";
      private const string  APP_ULTRA_KEY_BACKGROUND_QUEUE_ERRORS = "BackgroundQueueErrors";

      private const string  APP_ULTRA_KEY_GO_LIVE_TOOL       = "GoLive";

      private const string  APP_ULTRA_KEY_FILE_MENU          = "FileMenu";
      private const string  APP_ULTRA_KEY_IMPORT_MENU        = "ImportMenu";
      private const string  APP_ULTRA_KEY_EXPORT_MENU        = "ExportMenu";
      private const string  APP_ULTRA_KEY_EDIT_MENU          = "EditMenu";
      private const string  APP_ULTRA_KEY_TOOLS_MENU         = "ToolsMenu";
      private const string  APP_ULTRA_KEY_VIEW_MENU          = "ViewMenu";
      private const string  APP_ULTRA_KEY_HELP_MENU          = "HelpMenu";
      private const string  APP_ULTRA_KEY_VIEW_NOTEBOOKS_MENU= "ViewNotebooksMenu";
      private const string  APP_ULTRA_KEY_VIEW_OTHERS_MENU   = "ViewOthersMenu";

      private const string  APP_ULTRA_KEY_SPRING_SPACER      = "SpringSpacer";
      private const string  APP_ULTRA_KEY_FIXED_SPACER       = "FixedSpacer";

      /// <summary>
      /// Sequential integer codes from 0 to 32, each named after a step or handler of this form.
      /// </summary>
      private const int     EF_LOAD_APP_STYLE_LIBRARY_EX     = 0; 
      private const int     EF_INITIALIZE_VERSIONS_EX        = 1;
      private const int     EF_INITIALIZE_TOOLBAR_EX         = 2;
      private const int     EF_FIRE_IMPORT_CMD_EX            = 3;
      private const int     EF_INITIALIZE_VIEWS_EX           = 4;
      private const int     EF_ADD_PANE_EX                   = 5;
      private const int     EF_PANE_NOT_FOUND                = 6;
      private const int     EF_SET_APP_VIEW_CHECK_STATE_EX   = 7;
      private const int     EF_SET_CMD_TOOL_CHECK_STATE_EX   = 8;
      private const int     EF_SET_APP_VIEW_VISIBLE          = 9;
      private const int     EF_ON_APP_TOGGLE_VISIBILITY      = 10;
      private const int     EF_INITIALIZE_WORKSPACE_EX       = 11;
      private const int     EF_LOAD_WORKSPACE_EX             = 12;
      private const int     EF_SAVE_WORKSPACE_EX             = 13;
      private const int     EF_FILL_WORKSPACE_FILES_EX       = 14;
      private const int     EF_ON_APP_FIND_WORKSPACE_EX      = 15;
      private const int     EF_ON_APP_LOAD_WORKSPACE_EX      = 16;
      private const int     EF_ON_APP_OPEN_CASE_EX           = 17;
      private const int     EF_ON_APP_SET_PREFERENCES_EX     = 18;
      private const int     EF_ON_CMD_ACTIVATE_EX            = 19;
      private const int     EF_ON_CMD_GENERATE_REPORT_EX     = 20;
      private const int     EF_WM_ASYNC_COMMAND_EX           = 21;
      private const int     EF_GET_CASE_FOLDER_EX            = 22;
      private const int     EF_GET_ULTRA_TOOLBAR_EX          = 23;
      private const int     EF_ON_CMD_MEDIABAR_DESKTOP_VISIBLE_EX = 24;
      private const int     EF_ON_CMD_OPEN_FILE_EXPLORER_EX  = 25;
      private const int     EF_ON_CMD_REGISTER_FILES_EX      = 26;
      private const int     EF_ON_APP_INSTALL_UPDATES_EX     = 27;
      private const int     EF_GET_UPDATES_INSTALLER_VERSION_EX = 28;
      private const int     EF_EXECUTE_UPDATES_INSTALLER_EX  = 29;
      private const int     EF_ADD_TO_LIVE_NOTEBOOK_EX       = 30;
      private const int     EF_CREATE_APPDATA_FOLDER_EX      = 31;
      private const int     EF_COPY_TO_APPDATA_EX            = 32;

      /// <summary> 
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components;
      /// <summary>
      /// The same splash instance that Main created and later terminates; both resize handlers use
      /// it, so they must allow for it being disposed.
      /// </summary>
      private Boxes.CFSplashScreen m_appSplashScreen;
      private UltraDockManager m_appDockManager;
      private UltraToolbarsManager m_appToolbarManager;
      private global::OblaRo.UI.Forms.ProcessingStatusWindow m_processingStatus;
      private COCBaseVersion m_verDatabase;

      private bool         m_bIgnoreToolClick = false;
      private bool         m_bTerminating = false;

      private OCX.COcxVideo m_ocxVideo;
      private OCX.COcxLink m_ocxLink;

      private Views.CVSysMessages m_wndVersions;
      private Views.CVSysMessages m_wndErrors;
      private Views.CVSysMessages m_wndDiagnostics;
      private Views.CVMediaBar m_wndMediaBar;
      private Views.CVVideoEditor m_wndVideoEditor;
      private Views.CVTranscript m_wndTranscripts;
      private Views.CVProperties m_wndProperties;
      private Views.CVFileExplorer m_wndFileExplorer;
      private Views.CVMultimedia m_wndMediaViewer;
      private Views.CVNotebookTree m_ctrlNotebooks1;
      private Views.CVNotebookTree m_ctrlNotebooks2;

      private CSLib.Xml.COCAppCmdLine   m_cmdLine;
      private Views.CFPrinter m_wndPrinter;
      private AxOC_PREFERLib.AxOCPrefer m_ocxPreferences;
      private AppStylistRuntime m_ctrlAppStylist;
      private OblaRo.CSLib.COCMessageFormatter m_errFormatter = new OblaRo.CSLib.COCMessageFormatter();
      private RENLAREL.OblaRo.CSLib.COCSysEventTrigger m_sysEventTrigger = new COCSysEventTrigger();
      private CSLib.Xml.COCXmlFile m_appErrors = new CSLib.Xml.COCXmlFile();
      private CSLib.Xml.COCXmlFile m_appDiagnostics = new CSLib.Xml.COCXmlFile();
      /// <summary>
      /// Fixed table of twelve view slots; a slot may be null, and CloseCase skips null slots both
      /// when it asks for consent and when it detaches the database.
      /// </summary>
      private COCBaseView[] m_appViews = new COCBaseView[12];
      /// <summary>
      /// Created along with the form; CloseCase closes it but keeps the object for reuse, and only
      /// Dispose closes and disposes it.
      /// </summary>
      private COCCaseDatabase m_caseDatabase = new COCCaseDatabase();
      private RENLAREL.OblaRo.CSLib.COCRegisterSettings m_registerSettings = new COCRegisterSettings();
      private global::OblaRo.Processing.ProcessingQueue m_processingQueue = new global::OblaRo.Processing.ProcessingQueue();
      private COCAppSettings m_appSettings = new COCAppSettings();
      private CSLib.Xml.COCXmlSettings m_appSettingsFile = new CSLib.Xml.COCXmlSettings();
      /// <summary>
      /// Paste is enabled only while this holds at least one object; CloseCase and Dispose clear
      /// it.
      /// </summary>
      private COCObjects m_appClipboard = new COCObjects();
      private COCReportGenerator m_appReportGenerator = new COCReportGenerator();
      private RENLAREL.OblaRo.Admin.COCLicenseService m_appLicenseService = new COCLicenseService();
      private RENLAREL.OblaRo.CSLib.COCUpdatesManager m_appUpdatesManager = new COCUpdatesManager();
      private string m_strUpdatesInstallerFileSpec = "";
      private ArrayList m_aVersions = new ArrayList();
      private ArrayList m_appListeners = new ArrayList();
      private RENLAREL.OblaRo.CSLib.COCSourceFiles m_workspaceFiles = new RENLAREL.OblaRo.CSLib.COCSourceFiles();
      private RENLAREL.OblaRo.CSLib.COCKeyboardHook m_keyboardHook = new RENLAREL.OblaRo.CSLib.COCKeyboardHook();
      private RENLAREL.OblaRo.CSLib.COCMessageFilter m_wndMessageFilter = new RENLAREL.OblaRo.CSLib.COCMessageFilter();
      private RENLAREL.OblaRo.CSLib.COCMediaTypes m_mediaTypes = new RENLAREL.OblaRo.CSLib.COCMediaTypes();
      private RENLAREL.OblaRo.CSLib.COCSourceTypes m_sourceTypes = new RENLAREL.OblaRo.CSLib.COCSourceTypes();
      private RENLAREL.OblaRo.CSLib.COCWorkspaces m_appWorkspaces = new RENLAREL.OblaRo.CSLib.COCWorkspaces();
      private RENLAREL.OblaRo.CSLib.COCWorkspaces m_appCustomWorkspaces = new RENLAREL.OblaRo.CSLib.COCWorkspaces();
      private string m_strAppSettingsFileSpec = "";
      private string m_strAppFolder = "";
      private string m_strAppDataFolder = "";
      private bool m_bIgnoreDesktopVisible = true;
      /// <summary>
      /// Holds the form's window state from just before the splash screen minimized it, so that
      /// m_appSplashScreen_Resize can restore it later; it starts as the form's initial state.
      /// </summary>
      private FormWindowState prevWindowState;

      private EOCAppViews m_eDropAppViewId = EOCAppViews.Others;
      private int m_iDropChildViewId = -1;
      private AutoHideControl m_ctrlAutoHideManager;
      private UnpinnedTabArea m_ctrlUnpinnedTabAreaLeft;
      private UnpinnedTabArea m_ctrlUnpinnedTabAreaRight;
      private UnpinnedTabArea m_ctrlUnpinnedTabAreaTop;
      private UnpinnedTabArea m_ctrlUnpinnedTabAreaBottom;
      private UltraToolbarsDockArea m_ctrlToolbarDockAreaTop;
      private UltraToolbarsDockArea m_ctrlToolbarDockAreaBottom;
      private UltraToolbarsDockArea m_ctrlToolbarDockAreaLeft;
      private UltraToolbarsDockArea m_ctrlToolbarDockAreaRight;
      private DockableWindow m_docwndProperties;
      private DockableWindow m_docwndErrors;
      private DockableWindow m_docwndMediaViewer;
      private DockableWindow m_docwndFileExplorer;
      private DockableWindow m_docwndMediaBar;
      private DockableWindow m_docwnd18;
      private DockableWindow m_docwnd15;
      private DockableWindow m_docwndNotebooks3;
      private DockableWindow m_docwndNotebooks1;
      private DockableWindow m_docwnd13;
      private DockableWindow m_docwnd14;
      private WindowDockingArea windowDockingArea1;
      private WindowDockingArea windowDockingArea4;
      private WindowDockingArea windowDockingArea2;
      private ImageList m_toolbarImages;

      /// <summary>
      /// The main entry point for the application.
      /// </summary>
      [STAThread]
      static void Main( string[] args )
      {
         // Stays null when a previous instance is activated, so the finally block has nothing to
         // terminate in that case.
         Boxes.CFSplashScreen wndSplashScreen = null;

         try {
            //
            // Check to see if we need to restore a previous instance of the application
            // because we don't want more than one instance running at a time:
            //
            if (COCAppInstances.GetPrevInstance()) {
               COCAppInstances.ActivatePrevInstance( args );
            }
            else {
               //
               // Show the splash screen:
               //
               wndSplashScreen = new Boxes.CFSplashScreen();
               wndSplashScreen.Initialize();

               //
               // Run this application:
               //
               Application.EnableVisualStyles();
               // Run blocks until the form closes. The splash screen is passed in so the form can
               // link its minimize state to it and stop it being left open behind the main window.
               Application.Run( new COCAppForm( args, wndSplashScreen ) );
            }
         }
         catch (DllNotFoundException e) {
            MessageBox.Show( e.Message, "Error" );
         }
         catch (FileNotFoundException e) {
            // A non-empty FileName gives the message plus the name, for example "Could not load
            // file: oc.dll"; when there is no name the full ToString text is shown instead.
            if (e.FileName != null && e.FileName.Length > 0) {
               MessageBox.Show( e.Message + ": " + e.FileName, "Error" );
            }
            else {
               MessageBox.Show( e.ToString(), "Error" );
            }
         }
         catch (Exception e) {
            MessageBox.Show( e.ToString(), "Error" );
         }
         finally {
            //
            // On exit, cleanup the splash screen if we created one
            //
            if (wndSplashScreen != null) {
               wndSplashScreen.Terminate();
            }
         }
      }

      /// <summary>
      /// Builds the form in a fixed order: settings before members, then views, database, versions,
      /// workspace, toolbars, updates manager and view states. Later steps use state that the
      /// earlier ones set up, so moving a step can leave it working on uninitialized data.
      /// </summary>
      public COCAppForm( string[] args, Boxes.CFSplashScreen wndSplashScreen)
      {
         //
         // Keep track of our splash screen
         //
         m_appSplashScreen = wndSplashScreen;
         m_appSplashScreen.Resize += new EventHandler(this.m_appSplashScreen_Resize);
         // Seeds the restore state so that a splash restore before any minimize returns the form
         // to its starting state.
         prevWindowState = this.WindowState;
         // add handler to this form's resize handler
         this.Resize += new System.EventHandler(this.COCAppForm_Resize);

         //Set default font size of OblaRo regardless of system settings
         this.Font = new Font(this.Font.Name, 792f / (this.CreateGraphics().DpiX), this.Font.Style, this.Font.Unit, this.Font.GdiCharSet, this.Font.GdiVerticalFont);

         FillFormatter();

         //
         // Start tracking system events from all sources:
         //
         m_sysEventTrigger.Name               = "OblaRo App";
         // The handlers are attached before InitializeComponent and every Initialize step, so any
         // error or diagnostic event fired through this trigger during construction reaches
         // OnError and OnDiagnostic.
         m_sysEventTrigger.ErrorEvent        += new OCSysErrorHandler( this.OnError );
         m_sysEventTrigger.DiagnosticEvent   += new OCSysDiagnosticHandler( this.OnDiagnostic );
         // Each step below is bracketed by InitElapsed before it and a labelled FireElapsed after
         // it. This first InitElapsed also comes before Attach, InitializeComponent and
         // InitializeFiles, so the "Initialized Settings" report covers all of those as well.
         m_sysEventTrigger.InitElapsed();
         m_sysEventTrigger.Attach( m_appLicenseService.SysEventTrigger );

         //
         // Required for Win Form Designer support:
         //
         InitializeComponent();

         //
         // Initialize our local files:
         //
         InitializeFiles();
         InitializeSettings();
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Settings" );
         m_sysEventTrigger.InitElapsed();

         //
         // Initialize our app members:
         //
         InitializeMembers();
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Members" );
         m_sysEventTrigger.InitElapsed();

         //
         // Initialize our application views:
         //
         InitializeViews();
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Views" );
         m_sysEventTrigger.InitElapsed();

         //
         // Create the database:
         //
         InitializeDatabase( m_caseDatabase );
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Database" );
         m_sysEventTrigger.InitElapsed();

         //
         // Create our versions:
         //
         InitializeVersions();
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Versions" );
         m_sysEventTrigger.InitElapsed();

         //
         // Initialize our workspace:
         //
         InitializeWorkspace();
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Workspace" );
         m_sysEventTrigger.InitElapsed();

         //
         // Initialize our toolbar manager:
         //
         InitializeToolbarManager();
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Toolbar Manager" );
         m_sysEventTrigger.InitElapsed();

         //
         // Init the updates manager
         //
         InitializeUpdatesManager();
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Initialized Updates Manager" );
         m_sysEventTrigger.InitElapsed();

         //
         // Initialize our view states:
         //
         SetViewStates();
         // This is the final timed step, so no InitElapsed follows it.
         m_sysEventTrigger.FireElapsed( this, "Constructor", "Set View States" );

         //
         // Process our command line arguments:
         //
         if((args != null) && (args.Length > 0)) {
            // The command line object is created only when at least one argument exists; with no
            // arguments m_cmdLine stays null.
            m_cmdLine = new COCAppCmdLine();
            m_cmdLine.SetProperties( args );
         }
         // The processing queue gets the register settings only after every other initialization
         // step has finished.
         m_processingQueue.RegisterSettings = m_registerSettings;
      }

      /// <summary>
      /// Copies the main form's minimized or restored state to the splash screen so the two windows
      /// stay together in the taskbar.
      /// </summary>
      private void COCAppForm_Resize(object sender, EventArgs e)
      {
         // Resize events can arrive after Main has terminated the splash screen, so a disposed
         // splash is skipped.
         if (m_appSplashScreen != null && !m_appSplashScreen.IsDisposed)
         {
            if (this.WindowState == FormWindowState.Minimized)
                m_appSplashScreen.WindowState = FormWindowState.Minimized;
            else
                m_appSplashScreen.WindowState = FormWindowState.Normal;
         }
      }

      /// <summary>
      /// Copies the splash screen's state back to the form. Minimizing the splash saves the form's
      /// current state and minimizes the form. Restoring the splash puts that saved state back,
      /// except that a saved Minimized becomes Maximized; for example, Maximized becomes Minimized
      /// and then returns to Maximized, while Minimized saved while already minimized comes back as
      /// Maximized.
      /// </summary>
      private void m_appSplashScreen_Resize(object sender, EventArgs e)
      {
         if(m_appSplashScreen.WindowState == FormWindowState.Minimized)
         {
            prevWindowState = this.WindowState;
            this.WindowState = FormWindowState.Minimized;
         }

         else
         {
            // A saved Minimized would leave the form hidden after a restore, so that case falls
            // through to Maximized.
            if (prevWindowState != FormWindowState.Minimized)
            {
                this.WindowState = prevWindowState;
            }

            else
                this.WindowState = FormWindowState.Maximized;
         }
      }
      /// <summary>
      /// Runs when the form first loads: it registers the instance, sets control states, installs
      /// message filters, calls the base load and then defers OnLoadComplete. The message filters
      /// are in place before the Load event is raised.
      /// </summary>
      protected override void OnLoad( EventArgs e )
      {
         m_sysEventTrigger.InitElapsed();
         // Reading Handle creates the window handle if it does not exist yet; that handle, cast to
         // int, becomes the instance key, which ties the running instance to this window.
         COCAppInstances.SetInstanceKey( (int)this.Handle );
         m_sysEventTrigger.FireElapsed( this, "OnLoad", "Set Instance Key" );
         m_sysEventTrigger.InitElapsed();

         //
         // Set our initial control states:
         //
         SetControlStates();
         m_sysEventTrigger.FireElapsed( this, "OnLoad", "Set Control States" );
         m_sysEventTrigger.InitElapsed();

         //
         // Install our message and keyboard hook filters:
         //
         if(m_wndMessageFilter != null) {
            // Both filters are added to the application's message pump and see messages before
            // they are dispatched; the window message filter is registered before the keyboard
            // hook.
            Application.AddMessageFilter( m_wndMessageFilter );
         }

         if(m_keyboardHook != null) {
            Application.AddMessageFilter( m_keyboardHook );
         }
         m_sysEventTrigger.FireElapsed( this, "OnLoad", "Set Message Filters" );
         m_sysEventTrigger.InitElapsed();

         // Raises the Load event only after the control states and filters are set, so Load
         // subscribers see a fully set up form.
         base.OnLoad( e );
         m_sysEventTrigger.FireElapsed( this, "OnLoad", "Base Loaded" );
         m_sysEventTrigger.InitElapsed();

         // The shared settings get the form and its handle only after the base load has finished.
         m_appSettings.AppMainForm = this;
         m_appSettings.AppMainWnd = this.Handle;

         MethodInvoker onAppLoadCompleteMethodInvoker = () =>
         {
            OnLoadComplete();
         };

         // BeginInvoke posts OnLoadComplete to the message queue, so it runs on the UI thread only
         // after OnLoad and the code that called it have returned, not inside the load sequence.
         this.BeginInvoke( onAppLoadCompleteMethodInvoker );
      }
      //
      // WM_CLOSE:
      //
      protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
      {
         // Terminate runs before the installer check. Terminate is called again from Dispose, so
         // it runs twice on a normal close.
         Terminate();

         //
         // Check if there is an updates installer downloaded and if so installing it
         //
         if(m_appUpdatesManager != null && m_appUpdatesManager.DownloadedUpdates != null && m_appUpdatesManager.DownloadedUpdates.Count > 0)
         {
            // The updates installer is started only when the updates manager exists and reports at
            // least one downloaded update; e.Cancel is never set here, so the close always goes
            // ahead.
            ExecuteUpdatesInstaller();
         }
      }
      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
         //
         // Let's first make sure we clean up appropriately (since the app might shutdown improperly):
         //
         if(disposing) {
            // Managed cleanup runs only when disposing is true. Terminate comes first so it still
            // sees the queue and the database before they are disposed.
            Terminate();

            if(m_processingQueue != null) {
               m_processingQueue.Dispose();
               // Setting the field to null after Dispose stops a second Dispose call from
               // disposing the queue again.
               m_processingQueue = null;
            }
            if(m_caseDatabase != null) {
               // The database is closed before it is disposed, so close logic runs while the
               // object is still valid.
               m_caseDatabase.Close();
               m_caseDatabase.Dispose();
            }
            if(components != null) {
               components.Dispose();
            }
            if(m_appClipboard != null) {
               m_appClipboard.Clear();
            }
         }

         //
         // Let the base class dispose our resources:
         //
         base.Dispose( disposing );
      }
      //
      // DefWndProc:
      //
      protected override void DefWndProc( ref System.Windows.Forms.Message wndMsg )
      {
         // Messages with id 1026 go to OnWMLoadCmdLine and are kept from default processing; every
         // other message goes to the base DefWndProc.
         if(wndMsg.Msg == 1026) {
            OnWMLoadCmdLine( ref wndMsg );
            return;
         }
         base.DefWndProc( ref wndMsg );
      }
      /// <summary>
      /// Closes the open case. With bVerify set, any view can veto the close. Otherwise it clears
      /// the clipboard, detaches the report generator and every view from the database and
      /// settings, closes the database, and then refreshes control states and the version display.
      /// </summary>
      private void CloseCase( bool bVerify )
      {
         if(m_caseDatabase != null) {
            //
            // If requested, verify that it is OK to close our open database:
            //
            if(bVerify) {
               // The first view whose CanCloseDatabase returns false ends the call right away:
               // nothing is cleared, closed or refreshed.
               for(int i = 0; i < m_appViews.Length; i++) {
                  if(m_appViews[i] != null && !m_appViews[i].CanCloseDatabase()) {
                     return;
                  }
               }
            }

            //
            // Clear our clipboard:
            //
            if(m_appClipboard != null) {
               // The clipboard is cleared before the views are notified, so each
               // OnClipboardUpdated call below sees an empty clipboard.
               m_appClipboard.Clear();
            }

            //
            // Close our database:
            //
            if(m_appReportGenerator != null) {
               // The report generator is detached before the database is closed, so it no longer
               // holds a reference to a closed database.
               m_appReportGenerator.CaseDatabase = null;
            }
            for(int i = 0; i < m_appViews.Length; i++) {
               if(m_appViews[i] != null) {
                  // Each view is detached inside its own try block, so an exception in one view
                  // does not stop the views after it or the database close.
                  try {
                     m_appViews[i].OnClipboardUpdated();
                     m_appViews[i].CaseSettings = null;
                     m_appViews[i].LocalSettings = null;
                     if(m_appViews[i].Database != null) {
                        m_appViews[i].Database = null;
                     }
                  }
                  catch {

                  }
               }
            }
            // A failure in Close is swallowed, so control states are still refreshed below.
            try {
               m_caseDatabase.Close();
            }
            catch {

            }
         }
         //
         // Force an update:
         //
         SetControlStates();
         // Runs after a completed close and also when there is no database, but not after a veto.
         SetDatabaseVersion();
      }

      //
      // GetCommandVisible:
      //
      private bool GetCommandVisible(EAppCommands eCommand )
      {
         // Returns true for every command, whatever eCommand is.
         bool  m_bCommandVisible = true;

         return( m_bCommandVisible );
      }

      //
      // GetCommandEnabled:
      //
      private bool GetCommandEnabled(EAppCommands eCommand )
      {
         // Enabled is the default, so any command not listed in the switch, and any case that
         // passes all its checks, returns true.
         bool           m_bCommandEnabled = true;
         ArrayList      aCmdObjs = null;

         switch(eCommand) {
         //
         // These don't use the database at all:
         //
         case EAppCommands.HelpCenter:
         case EAppCommands.ContactOblaRo:
            break;
         //
         // Check if there is an update to install
         //
         case EAppCommands.InstallUpdates:
            // Enabled only when the updates manager reports at least one available update; a null
            // manager or null list disables it.
            m_bCommandEnabled = (m_appUpdatesManager != null && m_appUpdatesManager.AvailableUpdates != null && m_appUpdatesManager.AvailableUpdates.Count > 0);
            break;
         //
         // We need a valid license manager:
         //
         case EAppCommands.ReleaseLicense:
            // Depends only on the license service object existing, not on its state.
            m_bCommandEnabled = (m_appLicenseService != null);
            break;
         //
         // These require an active app only:
         //
         case EAppCommands.NewCase:
         case EAppCommands.OpenCase:
         case EAppCommands.Recent1:
         case EAppCommands.Recent2:
         case EAppCommands.Recent3:
         case EAppCommands.Recent4:
         case EAppCommands.Recent5:
         case EAppCommands.SetPreferences:
         case EAppCommands.AboutBox:
         case EAppCommands.HelpLiveKeyboard:
         case EAppCommands.Workspace1:
         case EAppCommands.Workspace2:
         case EAppCommands.Workspace3:
         case EAppCommands.Workspace4:
         case EAppCommands.Workspace5:
         case EAppCommands.Workspace6:
         case EAppCommands.Workspace7:
         case EAppCommands.Workspace8:
         case EAppCommands.Workspace9:
         case EAppCommands.Workspace10:
         case EAppCommands.Workspace11:
         case EAppCommands.Workspace12:
         case EAppCommands.Workspace13:
         case EAppCommands.Workspace14:
         case EAppCommands.Workspace15:
         case EAppCommands.Workspace16:
         case EAppCommands.FindWorkspace:
         case EAppCommands.SaveWorkspace:
         case EAppCommands.ShowWorkspaceBar:
         case EAppCommands.BackgroundQueue:
         case EAppCommands.BackgroundQueueErrors:
            // Disabled only when settings exist and the app is not activated; if m_appSettings is
            // null, these commands stay enabled.
            if(m_appSettings != null && !m_appSettings.AppActivated) {
               m_bCommandEnabled = false;
            }
            break;
         //
         // Export Menu:
         //
         case EAppCommands.ExportMenu:
            // The Export menu takes the state of its only checked item, the exhibit list export.
            m_bCommandEnabled = GetCommandEnabled( EAppCommands.ExportExhibitList );
            break;
         //
         // Import Menu:
         //
         case EAppCommands.ImportMenu:
            // The menu is enabled if any import item is enabled, and || stops at the first one
            // that is. For example, a database with L1 records but no notebook collection disables
            // both notebook imports, but ImportAsciiPresentations is enabled, so the menu is too.
            m_bCommandEnabled = (GetCommandEnabled( EAppCommands.ImportAsciiNotebooks ) ||
                                 GetCommandEnabled( EAppCommands.ImportXMLNotebooks ) ||
                                 GetCommandEnabled( EAppCommands.ImportAsciiPresentations ) ||
                                 GetCommandEnabled( EAppCommands.ImportXMLPresentations ) ||
                                 GetCommandEnabled( EAppCommands.ImportAsciiDepoRuns ) ||
                                 GetCommandEnabled( EAppCommands.ImportXMLDepoRuns ) ||
                                 GetCommandEnabled( EAppCommands.ImportTextMapDepoRuns ) ||
                                 GetCommandEnabled( EAppCommands.ImportAsciiNames ) ||
                                 GetCommandEnabled( EAppCommands.ImportAsciiBates ) ||
                                 GetCommandEnabled( EAppCommands.ImportLiveTreatments) );
            break;
         //
         // These require an active app & a database with a non-empty version:
         //
         case EAppCommands.ReloadDatabase:
         // This group requires a database whose CxL1Records is not null. CxNotebooks is also
         // required, but only for the two notebook imports. Activation is not checked here.
         case EAppCommands.ImportAsciiPresentations:
         case EAppCommands.ImportXMLPresentations:
         case EAppCommands.ImportAsciiDepoRuns:
         case EAppCommands.ImportXMLDepoRuns:
         case EAppCommands.ImportTextMapDepoRuns:
         case EAppCommands.ImportAsciiNotebooks:
         case EAppCommands.ImportXMLNotebooks:
         case EAppCommands.ImportAsciiNames:
         case EAppCommands.ImportAsciiBates:
            //
            // Require both an L1 collection and an L2 collection:
            //
            if(m_caseDatabase == null) {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records == null) {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxNotebooks == null) {
               if(eCommand == EAppCommands.ImportAsciiNotebooks ||
                  eCommand == EAppCommands.ImportXMLNotebooks) {
                     m_bCommandEnabled = false;
                  }
            }
            break;

         //
         // Call to export our exhibit list
         //
         case EAppCommands.ExportExhibitList:
            if(m_caseDatabase == null) {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records == null) {
               m_bCommandEnabled = false;
            }
            break;

         //
         // Call to import treatments by exhibit
         //
         case EAppCommands.ImportLiveTreatments:
            if(m_caseDatabase == null)
            {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records == null)
            {
               m_bCommandEnabled = false;
            }
            else
            {
               // The live treatments list is fetched from the database each time this state is
               // evaluated; a null or empty list disables the import.
               aCmdObjs = m_caseDatabase.GetOCLiveTreatments();

               if(aCmdObjs == null || aCmdObjs.Count <= 0)
               {
                  m_bCommandEnabled = false;
               }
            }

            break;

         //
         // Call to print something (an L1 record is enough for now, if there are none, then nothing is printable):
         //
         case EAppCommands.Print:
            // Print needs at least one L1 record, and after that at least one print object
            // gathered from the views; a null from GetPrintCmdObjects disables it.
            if(m_caseDatabase == null) {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records == null) {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records.Count == 0) {
               m_bCommandEnabled = false;
            }
            //
            // Ask each view if it can print on our behalf:
            //
            else if(GetPrintCmdObjects() == null) {
               m_bCommandEnabled = false;
            }
            break;

         case EAppCommands.GoLive:
            // Uses the same record checks as Print, but does not ask the views for anything.
            if(m_caseDatabase == null)
            {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records == null)
            {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records.Count == 0)
            {
               m_bCommandEnabled = false;
            }
            break;

         //
         // Initialize the Workspace menu file list:
         //
         case EAppCommands.WorkspaceMenu:
            // Working out this state calls FillWorkspaceFiles, which refills the workspace file
            // list, and its result decides whether the menu is enabled.
            m_bCommandEnabled = FillWorkspaceFiles();
            break;

         //
         // Copy and paste require a valid database:
         //
         case EAppCommands.Copy:
         // Copy and Paste both need L1 records; Paste also needs at least one object on the
         // clipboard.
         case EAppCommands.Paste:
            if(m_caseDatabase == null) {
               m_bCommandEnabled = false;
            }
            else if(m_caseDatabase.CxL1Records == null) {
               m_bCommandEnabled = false;
            }
            else if(eCommand == EAppCommands.Paste && m_appClipboard.Count == 0) {
               m_bCommandEnabled = false;
            }
            break;
         }
         // The single return point; every case only ever clears the flag from its default of true.
         return( m_bCommandEnabled );
      }
      //
      // GetCommand:
      //
      private EAppCommands GetCommand(string strKey )
      {
         // Maps a string key to the EAppCommands member with the same name, by walking every enum
         // value and comparing its name.
         Array    vEcmdValues;
         object   vEcmdValue;

         //
         // We need to do a reverse search by name through our enums and return the matching value:
         //
         try {
            vEcmdValues = Enum.GetValues( typeof(EAppCommands) );
            foreach(EAppCommands eEcmdValue in vEcmdValues)
            {
               vEcmdValue = eEcmdValue;
               // The comparison is exact and case-sensitive: "Print" returns EAppCommands.Print,
               // but "print" or " Print" matches nothing.
               if(vEcmdValue.ToString() == strKey)
               {
                  return (EAppCommands)vEcmdValue;
               }
            }
         }
         catch(Exception e) {

         }
         // Returned when no member name matches and also when the enum walk throws, so callers
         // must treat Invalid as "no command".
         return( EAppCommands.Invalid );
      }
   }
}
