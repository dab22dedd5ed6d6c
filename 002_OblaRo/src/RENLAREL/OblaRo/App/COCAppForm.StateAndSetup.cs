using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Win32;

using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.UltraWinDock;
using Infragistics.Win.UltraWinToolbars;

using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.Base.Views;
using RENLAREL.OblaRo.Database;
using RENLAREL.OblaRo.OCX;
using RENLAREL.OblaRo.Admin;
using OblaRo.UI.Forms;

namespace RENLAREL.OblaRo.App
{
    public partial class COCAppForm : Form
    {
        /// <summary>
        /// Refreshes the enabled, visible and checked state of each command just before its menu
        /// drops down, so these states are worked out on demand rather than tracked on every
        /// change. Errors are swallowed so the menu still opens.
        /// </summary>
        private void OnBeforeToolDropdown(object sender, BeforeToolDropdownEventArgs e)
        {
            PopupMenuTool tMenu = null;
            EAppCommands eCommand = EAppCommands.Invalid;

            try
            {
                switch (e.Tool.Key)
                {
                    case COCAppForm.APP_ULTRA_KEY_FILE_MENU      :
                    case COCAppForm.APP_ULTRA_KEY_IMPORT_MENU    :
                    case COCAppForm.APP_ULTRA_KEY_EDIT_MENU      :
                    case COCAppForm.APP_ULTRA_KEY_TOOLS_MENU     :
                    case COCAppForm.APP_ULTRA_KEY_VIEW_MENU      :
                    case COCAppForm.APP_ULTRA_KEY_HELP_MENU      :
                    case COCAppForm.APP_ULTRA_KEY_VIEW_NOTEBOOKS_MENU   :
                    case COCAppForm.APP_ULTRA_KEY_VIEW_OTHERS_MENU   :
                        tMenu = (PopupMenuTool)e.Tool;
                        foreach (ToolBase tBase in tMenu.Tools)
                        {
                            // Tools whose key maps to no command are left untouched.
                            eCommand = GetCommand(tBase.Key);
                            if (eCommand != EAppCommands.Invalid)
                            {
                                // A hidden command is neither enabled nor checked here. This
                                // method never sets Visible back to true.
                                if (GetCommandVisible(eCommand))
                                {
                                    tBase.SharedProps.Enabled = GetCommandEnabled(eCommand);
                                    // The flag is raised around the check-state update so that any
                                    // tool-click event it triggers is ignored, not handled as a
                                    // user click.
                                    m_bIgnoreToolClick = true;
                                    SetCmdToolCheckState(tBase, eCommand);
                                    m_bIgnoreToolClick = false;
                                }
                                else
                                    tBase.SharedProps.Visible = false;
                            }
                        }
                        // Only the File menu refreshes the recent-file entries.
                        if (e.Tool.Key == COCAppForm.APP_ULTRA_KEY_FILE_MENU)
                        {
                            SetRecentlyUsed();
                        }
                        break;
                    case COCAppForm.APP_ULTRA_KEY_CUSTOM_WORKSPACE_MENU :
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the dock layout to strFileSpec and returns true only when CUltraWorkspace.Save
        /// reports success. bSilent suppresses error reporting; shutdown calls with true.
        /// </summary>
        private bool SaveWorkspace(string strFileSpec, 
                                  bool bSilent)
        {
            CUltraWorkspace appWorkspace = null;
            bool            bSaved       = false;

            try
            {
                // Any existing file is deleted first. If the delete fails, the error is ignored
                // and the save is still attempted.
                if(File.Exists(strFileSpec))
                {
                    try
                    {
                        File.Delete(strFileSpec);
                    }
                    catch
                    {
                    }
                }
                appWorkspace = new CUltraWorkspace(m_appDockManager);
                // Attached so errors raised inside the workspace reach the application's handlers.
                m_sysEventTrigger.Attach(appWorkspace.SysEventTrigger);
                bSaved = appWorkspace.Save(this, strFileSpec);
            }
            catch(Exception ex)
            {
                if(! bSilent)
                {
                    m_sysEventTrigger.FireError(this, APP_ULTRA_KEY_SAVE_WORKSPACE_TOOL, 
                                               m_errFormatter.Message(COCAppForm.EF_SAVE_WORKSPACE_EX, strFileSpec), ex);
                }
            }
            finally
            {
                appWorkspace = null;
                // Runs on success and failure alike, so m_workspaceFiles is always empty after a
                // save attempt.
                m_workspaceFiles.Clear();
            }
            return bSaved;
        }

        /// <summary>
        /// A case counts as open when CxL1Records is non-null. For example, case "Alpha" in
        /// C:\Cases\A gives " OblaRo - [Alpha] - C:\Cases\A", and an empty case name gives " OblaRo -
        /// C:\Cases\A".
        /// </summary>
        private void SetControlStates()
        {
            if ((m_caseDatabase != null) && (m_caseDatabase.CxL1Records != null))
            {
                if (m_caseDatabase.CaseName.Length > 0)
                    Text = string.Format(" OblaRo - [{0}] - {1}", m_caseDatabase.CaseName, m_caseDatabase.Folder);
                else
                    Text = string.Format(" OblaRo - {0}", m_caseDatabase.Folder);
            }
            else
            {
                Text = " OblaRo";				
            }
        }

        /// <summary>
        /// Messages are looked up by position, so this order is a contract. Message(6, ...) is the
        /// seventh entry ("Unable to find the pane..."), 7 and 8 are the check-state messages that
        /// take View/Command and Key, and 9 is the visibility message. The EF_ constants index into
        /// this list the same way. %1 and %2 are filled from the Message arguments in order.
        /// </summary>
        private void FillFormatter()
        {
            ArrayList strMsgs = null;

            if ((strMsgs = m_errFormatter.FormatStrings) != null)
            {
                strMsgs.Add("Exception when loading the application's style library: file=%1");
                strMsgs.Add("Exception when attempting to initialize the component version information");
                strMsgs.Add("Exception when initializing the application's toolbar manager");
                strMsgs.Add("Exception when attempting to fire an import command: %1");
                strMsgs.Add("Exception when initializing child views: View=%1");
                strMsgs.Add("Exception when attempting to add the docking pane for the view. View=%1 AreaView=%2");
                strMsgs.Add("Unable to find the pane that owns the application's view: View=%1");
                strMsgs.Add("Exception when setting the application view's menu check state: View=%1 Key=%2");
                strMsgs.Add("Exception when setting the command tool's check state: Command=%1 Key=%2");
                strMsgs.Add("Exception when setting the application view's visibility: View=%1");
                strMsgs.Add("Exception when toggling the application view's visibility: View=%1");
                strMsgs.Add("Exception when initializing the requested workspace");
                strMsgs.Add("Exception when loading the application workspace stored in %1");
                strMsgs.Add("Exception when saving the application workspace to %1");
                strMsgs.Add("Exception when attempting to retrieve the list of available workspace layouts");
                strMsgs.Add("Exception when attempting to choose the workspace layout");
                strMsgs.Add("Exception when attempting to load the workspace layout");
                strMsgs.Add("Exception when attempting to open the case in %1");
                strMsgs.Add("Exception when attempting to set the OblaRo application preferences");
                strMsgs.Add("Exception when attempting to activate the requested record: view = %1");
                strMsgs.Add("Exception when attempting to generate a report");
                strMsgs.Add("Exception when attempting to handle the custom window message: Command=%1 View=%2");
                strMsgs.Add("Exception when attempting to get the case folder");
                strMsgs.Add("Exception when attempting to get the toolbar named %1");
                strMsgs.Add("Exception when changing the visibility of the media bar desktop: Visible=%1");
                strMsgs.Add("Exception when attempting to open %1 file explorer: path = %2");
                strMsgs.Add("Exception when attempting to register source files");
                strMsgs.Add("Exception when attempting to download updates");
                strMsgs.Add("Exception when attempting to retrieve the updates installer version information");
                strMsgs.Add("Exception when attempting to execute the updates installer application: %1");
                strMsgs.Add("Exception when attempting to add records to the OblaRo Live notebook");
                strMsgs.Add("Exception when attempting to create the user appdata folder: %1");
                strMsgs.Add("Exception when attempting to copy %1 to the AppData folder");
            }
        }

        /// <summary>
        /// Passing EAppCommands.Invalid makes the command come from the tool's key. A null tool
        /// forces Invalid, so nothing changes.
        /// </summary>
        private void SetCmdToolCheckState(ToolBase toolBase, 
                                         EAppCommands eCommand)
        {
            EOCAppViews eView = (EOCAppViews)EF_LOAD_WORKSPACE_EX;

            try
            {
                if (toolBase != null)
                {
                    if (eCommand == EAppCommands.Invalid)
                        eCommand = GetCommand(toolBase.Key);
                }
                else
                {
                    eCommand = EAppCommands.Invalid;
                }
                switch (eCommand)
                {
                    case EAppCommands.ShowFileExplorer    :  
                    case EAppCommands.ShowMediaBar        :
                    case EAppCommands.ShowViewer          :
                    case EAppCommands.ShowProperties      :
                    case EAppCommands.ShowTranscripts     :
                    case EAppCommands.ShowVideo           :
                    case EAppCommands.ShowNotebooks1      :
                    case EAppCommands.ShowNotebooks2      :
                    case EAppCommands.ShowErrors          :
                    case EAppCommands.ShowVersions        :
                    case EAppCommands.ShowDiagnostics     :
                        // GetAppViewId returns (EOCAppViews)EF_LOAD_WORKSPACE_EX when the command
                        // has no view, and the tool is then left alone. The cast expects these
                        // commands to be StateButtonTools. Any other tool type throws, and the
                        // error is reported below.
                        if ((eView = GetAppViewId(eCommand)) != (EOCAppViews)EF_LOAD_WORKSPACE_EX)
                            SetAppViewCheckState((StateButtonTool)toolBase, eView);
                        break;
                    case EAppCommands.LockPanes           :
                        ((StateButtonTool)toolBase).Checked = GetViewsLockedState();
                        break;
                    default :
                        break;
                }
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireError(this, "SetCmdToolCheckState", m_errFormatter.Message(8, eCommand, toolBase.Key), ex);
            }
        }

        /// <summary>
        /// Checked mirrors whether the view's pane is open. When the view has no pane, the tool is
        /// disabled and Checked is left as it was.
        /// </summary>
        private void SetAppViewCheckState(StateButtonTool stateTool,
                                         EOCAppViews eAppView)
        {
            DockablePaneBase pane = null;

            try
            {
                if ((pane = GetPane(eAppView)) != null)
                {
                    stateTool.Checked = ! pane.Closed;
                    stateTool.SharedProps.Enabled = true;
                }
                else
                {
                    stateTool.SharedProps.Enabled = false;
                }
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireError(this, "SetAppViewCheckState", m_errFormatter.Message(7, eAppView, stateTool.Key), ex);
            }
        }

        /// <summary>
        /// Returns true when the pane was found and the show or close completed, whichever bVisible
        /// asked for. Returns false when the pane is missing or the call threw. suppressErrors is
        /// passed inverted to FireError.
        /// </summary>
        private bool SetAppViewVisible(EOCAppViews eAppView,
                                      bool bVisible,
                                      bool bActivate,
                                      bool suppressErrors = false)
        {
            DockablePaneBase pane    = null;
            bool      bShown  = false;

            try
            {
                if ((pane = GetPane(eAppView)) != null)
                {
                    if (! bVisible)
                    {
                        pane.Close(true);
                    }
                    else
                    {
                        pane.Show();
                        if (bActivate)
                            pane.Activate();
                        // Selecting the tab brings the pane to the front of a tabbed group even
                        // when bActivate is false.
                        pane.IsSelectedTab = true;
                    }
                    bShown = true;
                }
                else
                {
                    m_sysEventTrigger.FireError(this, "SetAppViewVisible", m_errFormatter.Message(6, eAppView), !suppressErrors);
                }
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireError(this, "SetAppViewVisible", m_errFormatter.Message(9, eAppView), ex, !suppressErrors);
            }
            return bShown;
        }

        /// <summary>
        /// Fills the Recent1..RecentN tools from the MRU list. For example, with MaxMRU 4 and two
        /// MRU entries, Recent1 and Recent2 show paths, and Recent3 and Recent4 are hidden with
        /// caption "Not available". The loop stops at the first missing tool, leaving any later
        /// tools unchanged.
        /// </summary>
        private void SetRecentlyUsed()
        {
            ToolBase toolBase = null;
            string   strTool  = "";

            for (int i=0; i < m_appSettings.MaxMRU; i++)
            {
                strTool = "Recent" + (i + 1).ToString();
                if ((toolBase = GetUltraTool(strTool)) == null)
                    break;
                // MRU can be shorter than MaxMRU, and empty entries are hidden as well.
                if (i < m_appSettings.MRU.Count && m_appSettings.MRU[i].ToString().Length > 0)
                {
                    toolBase.SharedProps.Caption = m_appSettings.MRU[i].ToString();
                    toolBase.SharedProps.Visible = true;
                }
                else
                {
                    toolBase.SharedProps.Caption = "Not available";
                    toolBase.SharedProps.Visible = false;
                }
            }
        }

        /// <summary>
        /// Shutdown sequence, each step in its own try so one failure never skips the settings
        /// saves. The media player, link generator, queue and case are shut down before the views
        /// are told. The views are told before the settings sections are written, and those
        /// sections are written before the settings file itself. The dock layout is saved last.
        /// </summary>
        private void Terminate()
        {
            // Repeated calls return here, so the shutdown runs once even when several close paths
            // reach it.
            if (m_bTerminating)
                return;
            m_bTerminating = true;

            //	Close the license service and the splash screen.
            m_appLicenseService.Dispose();
            CloseSplashScreen();

            //	Terminate the media player and link generator.
            try
            {
                m_ocxVideo.AxTerminate();
            }
            catch
            {
            }
            try
            {
                m_ocxLink.Terminate();
            }
            catch
            {
            }
            // Cleared even when termination threw.
            m_ocxVideo = null;
            m_ocxLink  = null;

            try
            {
                // The processing queue is halted before the case is closed below.
                m_processingQueue.Pause(true, null);
                m_processingQueue.Stop();
            }
            catch
            {
            }

            //	Close the database.
            try
            {
                CloseCase(false);
            }
            catch
            {
            }

            //	Notify the views that the program is quitting. This must be done prior to
            //	saving the default workspace.
            for (int i=0; i < EF_LOAD_WORKSPACE_EX; i++)
            {
                if (m_appViews[i] != null)
                {
                    try
                    {
                        // Each view receives the settings file, which is written to disk only
                        // further down, so whatever a view puts into it is kept.
                        m_appViews[i].Terminate(m_appSettingsFile);
                    }
                    catch
                    {
                    }
                }
            }

            //	Save the register settings in the application settings file.
            try
            {
                // These Save calls take the settings file as their target. The file itself is
                // written by Save("1.0") after them, so they must run before it.
                m_registerSettings.Save(m_appSettingsFile);
            }
            catch
            {
            }

            //	Save the application settings in the application settings file.
            try
            {
                m_appSettings.Save(m_appSettingsFile);
            }
            catch
            {
            }

            //	Save the source type settings in the application settings file.
            try
            {
                m_sourceTypes.Save(m_appSettingsFile);
            }
            catch
            {
            }

            //	Save the workspaces to the application settings file.
            try
            {
                m_appWorkspaces.Save(m_appSettingsFile);
            }
            catch
            {
            }

            //	Save the application settings file.
            try
            {
                m_appSettingsFile.Save("1.0");
            }
            catch
            {
            }

            //	Save the default workspace.
            SaveWorkspace(GetAppWorkspaceFileSpec(), true);
        }

        /// <summary>
        /// Every control pane gets the same three settings. A pane that throws is skipped, and the
        /// rest are still updated.
        /// </summary>
        private void SetPanesLocked(bool bLocked)
        {
            foreach (DockableControlPane wndDock in m_appDockManager.ControlPanes)
            {
                try
                {
                    wndDock.Settings.AllowDragging = (bLocked ? DefaultableBoolean.True : DefaultableBoolean.False);					
                    wndDock.Settings.AllowFloating = (bLocked ? DefaultableBoolean.True : DefaultableBoolean.False);
                    wndDock.Settings.DoubleClickAction = (bLocked ? PaneDoubleClickAction.Default : 
                                                          PaneDoubleClickAction.None);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// After a layout loads, each view that has no pane gets a new one docked to the main
        /// window. Views that already have a pane get their captions re-applied. Every view is then
        /// notified.
        /// </summary>
        private void OnWorkspaceLoaded()
        {
            DockableControlPane pane = null;

            //	If any of the panes are missing, then create them.
            for (int i=0; i < EF_LOAD_WORKSPACE_EX; i++)
            {
                if (m_appViews[i] != null)
                {
                    try
                    {
                        // No pane means the loaded layout did not contain this view.
                        if ((pane = m_appDockManager.PaneFromControl(m_appViews[i])) == null)
                        {
                            AddPane((EOCAppViews)i, EOCAppViews.ocMainWnd);
                        }
                        else
                        {
                            // Captions come from the code rather than from the loaded layout.
                            pane.Text = GetAppViewCaption((EOCAppViews)i);
                            pane.TextTab = GetAppViewTabText((EOCAppViews)i);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            //	Notify all views that the workspace has been loaded.
            foreach (COCBaseView view in m_appViews)
            {
                try
                {
                    // A null entry in m_appViews throws here and is skipped by the catch.
                    view.OnAfterLoadWorkspace();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fills the "Database" entry of the versions window. Does nothing when the entry or window
        /// is missing or disposed.
        /// </summary>
        private void SetDatabaseVersion()
        {
            if (m_verDatabase == null)
                return;
            if (m_wndVersions == null)
                return;
            if (m_wndVersions.IsDisposed)
                return;

            m_verDatabase.Title = "Database";
            
            if (m_caseDatabase != null && m_caseDatabase.CxCaseProps != null && m_caseDatabase.CxL1Records != null)
            {
                m_verDatabase.Location = m_caseDatabase.FileSpec;
                m_verDatabase.ShortVersion = m_caseDatabase.CxCaseProps.Version;
                m_verDatabase.Description = "Created: " + m_caseDatabase.CxCaseProps.CreatedOn;
            }
            else
            {
                // BuildDate is cleared only in this branch. The open-case branch leaves it as it
                // was.
                m_verDatabase.BuildDate = "";
                m_verDatabase.Description = "";
                m_verDatabase.Location = "";
                m_verDatabase.ShortVersion = "";
            }
            m_wndVersions.Update(m_verDatabase);
        }
        /// <summary>
        /// Method: IsVisible
        /// Description: This method is used to determine if the requested form/window is visible to the user.
        /// Parameters: iPane : INT : Index of the view pane.
        /// Return value: BOOL : TRUE when the window is visible, otherwise FALSE
        /// </summary>
        private bool IsVisible(int iPane)
        {
            bool bVisible = false;

            try
            {
                // Only indices 0 up to EF_LOAD_WORKSPACE_EX - 1 are tested. Any other index
                // returns false.
                if (iPane >= 0 && iPane < COCAppForm.EF_LOAD_WORKSPACE_EX)
                    bVisible = IsVisible(m_appViews[iPane]);
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireDiagnostic(this, "IsVisible", ex);
            }
            return bVisible;
        }

        //*******************************************************************************************

        /// <summary>
        /// Method: IsVisible
        /// Description: This method is used to determine if the requested form/window is visible to the user.
        /// Parameters: eView : ENUM : Identifies the window to be tested for visibility.
        /// Return value: BOOL : TRUE when the window is visible, otherwise FALSE
        /// </summary>
        private bool IsVisible(EOCAppViews eView)
        {
            bool bVisible = false;
			int iPane = -1;

            try
            {
                // (EOCAppViews)EF_LOAD_WORKSPACE_EX means no view and returns false.
                if (eView != (EOCAppViews)EF_LOAD_WORKSPACE_EX)
                {
					iPane = (int)eView;
					if (iPane >= 0 && iPane < COCAppForm.EF_LOAD_WORKSPACE_EX)
						bVisible = IsVisible(iPane);
                }
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireDiagnostic(this, "IsVisible", ex);
            }
            return bVisible;
        }

        //*******************************************************************************************

        /// <summary>
        /// Method: IsVisible
        /// Description: This method is used to determine if the requested form/window is visible to the user.
        /// Parameters: Control   : CONTROL : Identifies the window to be tested for visibility.
        /// Return value: BOOL : TRUE when the window is visible, otherwise FALSE
        /// </summary>
        private bool IsVisible(Control control)
        {
            if (control == null)
                return false;
            if (! control.IsHandleCreated)
                return false;
            if (! control.Visible)
                return false;
            try
            {
                Rectangle rcScreen = control.RectangleToScreen(control.ClientRectangle);
                return IsVisible(control, rcScreen);
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireDiagnostic(this, "IsVisible", ex);
                // When the geometry can't be calculated, the control is treated as visible.
                return true;
            }
        }

        //*******************************************************************************************

        /// <summary>
        /// Method: IsVisible
        /// Description: A private method used by IsVisible.
        /// Parameters: Control   : CONTROL : Identifies the window to be tested for visibility.
        ///             rcScreen  : RECT : Identifies the desktop rectangle occupied by the window.
        /// Return value: BOOL : TRUE when the form is visible, otherwise FALSE
        /// </summary>
        private bool IsVisible(Control  control,
                              Rectangle rcScreen)
        {
            Control  parent  = null;

            if (control == null)
                return false;
            if (! control.IsHandleCreated)
                return false;
            if (! control.Visible)
                return false;
            // A top-level control with some area left is visible.
            if ((parent = control.Parent) == null)
				return true;
            if (! parent.IsHandleCreated)
                return false;
            if (! parent.Visible)
                return false;

            //	Calculate the intersection of the window's desktop rectangle and the parent window's
            //	client area. If no intersection exists, then the window is not visible.
            Rectangle rect = parent.RectangleToScreen(parent.ClientRectangle);
            rcScreen.Intersect(rect);

            //	Cache the size of the target window's rect.
            Size size = rcScreen.Size;
            // Empty means the target lies wholly outside the parent's client area.
            if (size.IsEmpty)
                return false;

            //	Walk the sibling windows that precede the target window within the parent window.
            int i = 0;
            // Within a WinForms Controls collection, a lower index sits nearer the front of the
            // z-order, so only the siblings before the target can cover it, and the walk stops
            // once it reaches the target.
            for (i = 0; i < parent.Controls.Count; i++)
            {
                Control control1 = parent.Controls[i];
                if (object.ReferenceEquals(control1, control))
                    break;
                if (control1.IsHandleCreated && control1.Visible)
                {
					rect = control1.RectangleToScreen(control1.ClientRectangle);
					if (rect.IntersectsWith(rcScreen))
                    {
						if (rect.Contains(rcScreen))
							return false;
						if (rect.Left <= rcScreen.Left && rect.Right >= rcScreen.Right)
						{
							if (rect.Top <= rcScreen.Top)
								rcScreen = Rectangle.FromLTRB(rcScreen.Left, rect.Bottom, rcScreen.Right, rcScreen.Bottom);
							else if (rect.Bottom >= rcScreen.Bottom)
								rcScreen = Rectangle.FromLTRB(rcScreen.Left, rcScreen.Top, rcScreen.Right, rect.Top);
						}
						else if (rect.Top <= rcScreen.Top && rect.Bottom >= rcScreen.Bottom)
						{
							if (rect.Left <= rcScreen.Left)
								rcScreen = Rectangle.FromLTRB(rect.Right, rcScreen.Top, rcScreen.Right, rcScreen.Bottom);
							else if (rect.Right >= rcScreen.Right)
								rcScreen = Rectangle.FromLTRB(rcScreen.Left, rcScreen.Top, rect.Left, rcScreen.Bottom);
						}
					}	
					if (rcScreen.Size.IsEmpty)
						return false;
                }
            }

			//	Test the parent window with the remaining rectangle.
			return IsVisible(parent, rcScreen);
        }

        //*******************************************************************************************

        private void Notify(COCDbaseResults dbaseResults)
        {
            // Sends each kind of database result to every view, then to every listener. Each call
            // has its own try, so one failing receiver doesn't stop the rest. Added objects are
            // reported only when they carry sub-objects.
            if (dbaseResults.Added != null && dbaseResults.Added.Count > 0)
            {
                foreach (COCObject obj in dbaseResults.Added)
                {
                    if (obj.SubObjects != null && obj.SubObjects.Count > 0)
                    {
                        for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
                        {
                            try
                            {
                                m_appViews[i].OnAdded(obj, obj.SubObjects);
                            }
                            catch
                            {
                            }
                        }
                        foreach (IOCListener appListener in m_appListeners)
                        {
                            try
                            {
                                appListener.OnAdded(obj, obj.SubObjects);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            // Edits go only to the views, never to the listeners, and only when a media record is
            // attached.
            if (dbaseResults.Edited != null && dbaseResults.Edited.GetMediaRecord() != null)
            {
                for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
                {
                    try
                    {
                        if (m_appViews[i] != null)
                            m_appViews[i].OnEdited(dbaseResults.Edited, dbaseResults);
                    }
                    catch
                    {
                    }
                }
            }
            if (dbaseResults.Updated != null && dbaseResults.Updated.Count > 0)
            {
                for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
                {
                    try
                    {
                        m_appViews[i].OnUpdated(dbaseResults.Updated);
                    }
                    catch
                    {
                    }
                }
                foreach (IOCListener appListener in m_appListeners)
                {
                    try
                    {
                        appListener.OnUpdated(dbaseResults.Updated);
                    }
                    catch
                    {
                    }
                }
            }
            // The selection goes only to the media bar.
            if (dbaseResults.Selection != null && dbaseResults.Selection.GetMediaRecord() != null && m_wndMediaBar != null)
            {
                m_wndMediaBar.Select(dbaseResults.Selection, false, false);
            }
            if (dbaseResults.Deleted != null && dbaseResults.Deleted.Count > 0)
            {
                for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
                {
                    try
                    {
                        m_appViews[i].OnDeleted(dbaseResults.Deleted);
                        m_appViews[i].OnClipboardUpdated();
                    }
                    catch
                    {
                    }
                }
                foreach (IOCListener appListener in m_appListeners)
                {
                    try
                    {
                        appListener.OnDeleted(dbaseResults.Deleted);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Method: CheckSplashScreen
        /// Description: This method is called to obtain the next action to be taken by the 
        ///              OblaRo application during startup as well as the path to the case if
        ///              applicable.
        /// Parameters: CaseFolder : REF STRING : Path to the case. Set to empty when the case is not applicable.
        /// Return value: This method returns the action which controls the interaction between the OblaRo
        ///               application and the database.
        /// </summary>
        private int CheckSplashScreen(ref string caseFolder)
        {
            // Called repeatedly during startup. While actions are disabled, the first call hands
            // the splash screen the settings, enables actions and returns 0. Later calls return
            // its action and case folder. With no splash screen, the result is 0 and caseFolder is
            // unchanged.
            int iAction = 0;

            try
            {
                if (m_appSplashScreen != null && ! m_appSplashScreen.IsDisposed)
                {
                    if (m_appSplashScreen.ActionsEnabled)
                    {
                        iAction = m_appSplashScreen.Action;
                        caseFolder = m_appSplashScreen.CaseFolder;
                    }
                    else
                    {
                        m_appSplashScreen.AppSettings = m_appSettings;
                        m_appSplashScreen.ActionsEnabled = true;
                    }
                }
            }
            catch
            {
            }
            return iAction;
        }

        /// <summary>
        /// Method: CloseSplashScreen
        /// Description: This method is used to close the OC splash screen window.
        /// Parameters: None
        /// Return value: 
        /// </summary>
        private void CloseSplashScreen()
        {
            try
            {
                if (m_appSplashScreen != null && ! m_appSplashScreen.IsDisposed)
                {
                    m_appSplashScreen.Terminate();
                    m_appSplashScreen.Dispose();
                    // Cleared so later calls, including the one in Terminate, find nothing to
                    // close.
                    m_appSplashScreen = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Method: CopyToAppData
        /// Description: This method ensures that the requested file is present in the AppData folder for the
        ///              user.
        /// Parameters: strFilename : STRING : The name of the file to copy from the application folder.
        ///             bOverwrite  : BOOL : TRUE to replace an existing file in the AppData folder.
        /// Return value: 
        /// </summary>
        private bool CopyToAppData(string strFilename,
                                  bool bOverwrite)
        {
            // Returns true when the file was copied, or when it already exists and bOverwrite is
            // false. Returns false after reporting an error.
            bool   bSucceeded = false;
            string strSource  = "";
            string strDest    = "";

            try
            {
                strSource = m_strAppFolder + strFilename;
                strDest   = m_strAppDataFolder + strFilename;
                if (File.Exists(strDest) && ! bOverwrite)
                {
                    //	AppData file exists and we do not want to overwrite it.
                    bSucceeded = true;
                }
                if (! bSucceeded)
                {
                    // Overwrite is true here, so when bOverwrite is set an existing file is
                    // replaced.
                    File.Copy(strSource, strDest, true);
                    bSucceeded = true;
                }
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireError(this, "CopyToAppData", m_errFormatter.Message(EF_COPY_TO_APPDATA_EX, strFilename), ex);
            }
            return bSucceeded;
        }

        /// <summary>
        /// Method: InitializeFiles
        /// Description: This method is used to initialize the filenames supported by the OblaRo application.
        /// </summary>
        private void InitializeFiles()
        {
            //	Save the application folder. This is the folder containing the OblaRo executable file.
            m_strAppFolder = Path.GetDirectoryName(Application.ExecutablePath);
            // Paths are built by plain concatenation (folder + filename), so the folder must end
            // in a separator. For example, "C:\App" becomes "C:\App\" and then
            // "C:\App\oblaro_printer.xml".
            m_strAppFolder += "\\";

            //	Create AppData folder, copy settings file to it, and customize filepath to AppData folder.
            try
            {
                m_strAppDataFolder = COCHelper.GetOblaRoDataFolder();
                Directory.CreateDirectory(m_strAppDataFolder);
            }
            catch(Exception ex)
            {
                m_sysEventTrigger.FireError(this, "InitializeFiles", 
                                           m_errFormatter.Message(EF_CREATE_APPDATA_FOLDER_EX, m_strAppDataFolder), ex);
                // If the AppData folder can't be created, AppData paths fall back to the
                // application folder so every later path still resolves.
                m_strAppDataFolder = m_strAppFolder;
            }

            // The copy is made only when the file is absent, so a user's existing AppData settings
            // are never replaced by the installed copy. If the copy fails, the settings are read
            // from the application folder.
            if (CopyToAppData(APP_SETTINGS_FILENAME, false) == true)
            {
                //	Save the full path to the settings file in AppData.
                m_strAppSettingsFileSpec = m_strAppDataFolder + APP_SETTINGS_FILENAME;
            }
            else
            {
                //	There was a problem copying the settings file to the app data folder.
                m_strAppSettingsFileSpec = m_strAppFolder + APP_SETTINGS_FILENAME;
            }

            //	Copy the user's printer settings too.
            CopyToAppData("oblaro_printer.xml", false);

            //	Initialize the application settings file.
            m_caseDatabase.AppFolder = m_strAppFolder;
            // Attached before Open, so errors raised while opening reach the application's
            // handlers.
            m_sysEventTrigger.Attach(m_appSettingsFile.SysEventTrigger);
            m_appSettingsFile.Open(m_strAppSettingsFileSpec);

            m_appErrors.Folder            = m_strAppDataFolder;
            m_appErrors.Filename          = "_oblaro_errors_";
            m_appErrors.AppendDate        = true;
            m_appErrors.Extension         = ".xml";
            m_appErrors.RootName          = "oblaRoErrors";
            m_appErrors.SysEventTrigger.ErrorEvent += OnError;

            m_appDiagnostics.Folder            = m_strAppDataFolder;
            m_appDiagnostics.Filename          = "_oblaro_diagnostics_";
            m_appDiagnostics.AppendDate        = true;
            m_appDiagnostics.Extension         = ".xml";
            m_appDiagnostics.RootName          = "oblaRoDiagnostics";
            m_appDiagnostics.SysEventTrigger.ErrorEvent += OnError;
        }

        /// <summary>
        /// Method: InitializeSettings
        /// Description: This method is called to load all settings while starting the OblaRo application.
        /// Parameters: None
        /// Return value:
        /// </summary>
        private void InitializeSettings()
        {
            m_appSettings.Load(m_appSettingsFile);
            // Set after Load, so the folder of the running executable overrides any value read
            // from the file.
            m_appSettings.ApplicationFolder = m_strAppFolder;
            m_registerSettings.Load(m_appSettingsFile);
            if (m_sourceTypes != null)
            {
                bool bDirty = false;
                // bDirty reports that loading changed the source types. The settings file is then
                // written at once, with the same "1.0" argument used at shutdown.
                m_sourceTypes.Load(m_appSettingsFile, ref bDirty);
                if (bDirty)
                {
                    m_appSettings.Save(m_appSettingsFile);
                    m_appSettingsFile.Save("1.0");
                }
            }
            if (m_appWorkspaces != null)
            {
                m_appWorkspaces.Load(m_appSettingsFile);
            }
        }

        /// <summary>
        /// Method: InitializeMembers
        /// Description: This method is used to initialize various members of the OblaRo application. It is
        ///              expected that the various UI windows have been instantiated by the time this routine
        ///              is called.
        /// Parameters: None
        /// Return value:
        /// </summary>
        private void InitializeMembers()
        {
            //	Connect the message filter.
            if (m_wndMessageFilter != null)
                m_wndMessageFilter.OCWndMessageEvent += OnAppWndMessage;

            //	initialize the keyboard hook.
            if (m_keyboardHook != null)
            {
                m_keyboardHook.OCKeyDown     += OnOCKeyDown;
                m_keyboardHook.OCAccelerator += OnOCAccelerator;
                m_sysEventTrigger.Attach(m_keyboardHook.SysEventTrigger);
            }

            //	Initialize the ocx camera object.
            if (m_ocxVideo != null)
            {
                m_sysEventTrigger.Attach(m_ocxVideo.SysEventTrigger);
                // A player that fails to initialize is dropped, so later code treats it as absent.
                if (m_ocxVideo.AxInitialize() == false)
                    m_ocxVideo = null;
            }

            //	Initialize the ocx link object.
            if (m_ocxLink != null)
            {
                m_sysEventTrigger.Attach(m_ocxLink.SysEventTrigger);
                m_ocxLink.Initialize(m_strAppFolder);
            }

            //	Initialize the report generator.
            if (m_appReportGenerator != null)
                m_sysEventTrigger.Attach(m_appReportGenerator.SysEventTrigger);
        }

        private void InitializeUpdatesManager()
        {
            //	Load the updates manager settings.
            if (m_appSettingsFile != null && m_appUpdatesManager != null)
            {
                m_sysEventTrigger.Attach(m_appUpdatesManager.SysEventTrigger);
                m_appUpdatesManager.Load(m_appSettingsFile);
            }
        }

        /// <summary>
        /// Runs only when an installer path is set, shutdown has not begun and the license is
        /// active.
        /// </summary>
        private bool CheckForUpdates()
        {
            MethodInvoker dlgPrompt = null;
            var doInstall = false;

            if (m_appUpdatesManager != null && 
                m_strUpdatesInstallerFileSpec.Length > 0 &&
                ! m_bTerminating &&
                m_appLicenseService != null && m_appLicenseService.Status.IsActive())
            {
                //	Check the server for available updates.
                m_appUpdatesManager.CheckForUpdates();

                if (m_appUpdatesManager.AvailableUpdates.OfType<COCUpdate>().Any())
                {
                    if (dlgPrompt == null)
                    {
                        dlgPrompt = () =>
                            {
                                // The version offered is that of the last COCUpdate in
                                // AvailableUpdates.
                                var latestUpdate = m_appUpdatesManager.AvailableUpdates.OfType<COCUpdate>().Last();
                                var promptDialog = new UpdateConfirmWindow(latestUpdate.Version);
                                if (promptDialog.ShowDialog(MsgBoxWnd) == DialogResult.Yes)
                                    doInstall = OnAppInstallUpdates();
                            };
                    }
                    // Invoke is synchronous, so the prompt runs on the UI thread and finishes
                    // before the return below reads doInstall. The result is true only when the
                    // user chose Yes and OnAppInstallUpdates returned true.
                    Invoke(dlgPrompt);
                }
            }
            return doInstall;
        }
    }
}
