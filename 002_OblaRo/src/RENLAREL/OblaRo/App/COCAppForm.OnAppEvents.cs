using System;
using System.Windows.Forms;

using Infragistics.Win.UltraWinToolbars;
using Infragistics.Win.UltraWinDock;

using Ookii.Dialogs;

using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.CSLib.Xml;
using RENLAREL.OblaRo.CSLib.Types;
using RENLAREL.OblaRo.Boxes;
using RENLAREL.OblaRo.Base.Views;
using RENLAREL.OblaRo.Views;
using RENLAREL.OblaRo.Base;
using RENLAREL.OblaRo.DBase;

namespace RENLAREL.OblaRo.App
{
	public partial class COCAppForm : System.Windows.Forms.Form
    {
        
        //--------------------------------------------------------------------
        // COCAppForm.OnAppEvents Methods
        //--------------------------------------------------------------------

		/// <summary>
		/// Opens a CXL10 case
        /// </summary>
        /// 
        /// <param name="strFolder">
        ///		Folder for CXL database. Can be "" to force display of the "Browse for case folder" dialog.
        /// </param>
        /// 
        /// <param name="bCreate">
        ///		true if a new empty case is to ber created
        /// </param>
        /// 
        /// <param name="bReload">
        ///		true if the case being opened is already the currently open case
        /// </param>
        /// 
        /// <param name="bIsMRU">
        ///		true if called from MRU list
        /// </param>
		private bool OnAppOpenCase
        (
            string strFolder, 
            bool bCreate, 
            bool bReload, 
            bool bIsMRU
        )
		{
            bool bSuccess = false;
            string strBriefName = "";
            global::OblaRo.UI.Forms.ProgressWindow wndProgress = null;
            
            // Must have folder path
            if(strFolder == null)
                return false;

            // Must have database
            if(m_caseDatabase == null)
                return false;

            // Folder ***********************************************
			if( strFolder.Length==0 )
			{
				// With no folder given, the browse dialog is seeded from the most recent MRU
				// entry, or from the root of drive C when the list is empty.
				if( m_appSettings.MRU.Count > 0)
					strFolder = m_appSettings.MRU[0].ToString();
				else
					strFolder = "C:\\";
            
				// Get the case folder from the user
				if( GetCaseFolder(ref strFolder, ref bCreate,ref strBriefName) == false )
					return false;
            }
            else if( m_caseDatabase.CaseExists(strFolder) == false )
			{
				// Suggestion 35850076
				// More info should be passed along to user
				string strMsg = string.Format( "{0} does not contain a valid database.", strFolder);
                MessageBox.Show(MsgBoxWnd, strMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                // Dropping the folder from the MRU stops it from being offered again from the
                // recent-files list.
                m_appSettings.RemoveMRU(strFolder);

				return false;
            }

            try
            {
                // Suspend the processing queue
				m_processingQueue.Pause(true, new Action(()
																=> System.Windows.Forms.Application.DoEvents()));

                // Clear everything
                m_processingQueue.Clear();
                // The queue is left idle and empty while the old case closes. It is paused again
                // before the new case's pages are enqueued.
                m_processingQueue.IsPaused = false;

				// Clear the error list
				m_processingStatus.ClearErrors();

                // Close the existing case
                CloseCase(true);

                // Create or open?
                if(bCreate == true)
                {
                    // strBriefName is only filled in by GetCaseFolder. Without the dialog path it
                    // stays empty.
                    bSuccess = m_caseDatabase.Create(strFolder, strBriefName, 
                        Environment.UserName); 
                }
                else
                {
                    // Show progress window
                    wndProgress = new global::OblaRo.UI.Forms.ProgressWindow("Loading case...", null);
                    // DoEvents lets the progress window paint before Open blocks the UI thread.
                    wndProgress.Show(this);
                    Application.DoEvents();

                    // CloseCase has already run, so a failed Open or Create leaves no case open at
                    // all, not the previous one.
                    bSuccess = m_caseDatabase.Open(strFolder, Environment.UserName);
                }

                // Were we successful?
                if( bSuccess == true )
                {
                    // Pass the database to the views
                    for( int i=0; i < (int) EOCAppViews.VS_COUNT; i++ )
                    {
                        // m_appViews has VS_COUNT slots, and a slot is null for a view that does
                        // not exist.
                        if(m_appViews[i] != null)
                        {
							m_sysEventTrigger.InitElapsed();

                            m_appViews[i].CaseSettings = m_caseDatabase.CaseSettings;
                            m_appViews[i].LocalSettings = m_caseDatabase.LocalSettings;
                            m_appViews[i].Database = m_caseDatabase;
                        }
                    }

                    // Automatically add the current
                    // database to the MRU
                    m_appSettings.AddMRU(m_caseDatabase.Folder);

                    // Adjust enable and check marks
                    SetControlStates();

					//reload version
					SetDatabaseVersion();

                    // First-time interaction between application and newly
                    // opened case is to set the app view layout. Therefore,
                    // we do not want to do any queue processing in this method
                    // until after we have handled view stuff!

                    // Has a user-defined workspace already been
					// loaded as a result of SetControlStates() call? 

					// No, so show the workspace based on the
					// global settings
					if (bReload==false && SetAppViewVisible(EOCAppViews.VS_WORKSPACES,true,true,true)==false)
						LoadWorkspace(m_appSettings.LastWorkspace);

					// Start the processing queue. This operation
					// loads any updated transcripts and does some
					// text preparation on records whose text wasn't loaded
					// during the straight database read.
					//
					m_processingQueue.Clear();
					// Pages are queued while paused. Without AutoStartBackgroundWorker they wait
					// until something else unpauses the queue.
					m_processingQueue.Pause(false);				
					m_processingQueue.EnqueueRange(m_caseDatabase.GetPdfPages(), false);
					if (m_appSettings.AutoStartBackgroundWorker)
						m_processingQueue.Unpause();
                }                
                else
                {
                    // Drop it from the MRU
                    m_appSettings.RemoveMRU(strFolder);
                }
            }
            catch(Exception e)
            {
                // Fire event
				m_sysEventTrigger.FireError(this, "OnAppOpenCase", 
					m_errFormatter.Message(EF_ON_APP_OPEN_CASE_EX, strFolder), e);
            }
            finally
            {
                // Release progress window
                if(wndProgress != null)
                    wndProgress.Close();

                // Make sure keyboard hook is enabled
                DisableKeyboardHook(false);
            }

            // This is only the Create/Open result. An exception in the view setup after a
            // successful open is reported through FireError but still returns true.
            return bSuccess;
		}

        /// <summary>
        /// Opens the case database associated with an MRU file
		/// specified by the command
		/// </summary>
        /// 
        /// <param name="eCommand">
        ///		An EAppCommand whose string value is the text of a UltraToolbar tool User property
        /// </param>
		private void OnAppOpenRecent(EAppCommands eCommand)
		{
			// Get the MRU tool
            ToolBase ultraToolbar = null;
            // The tool's caption text is used as the case folder path, so MRU captions must hold
            // full folder paths.
            ToolBase mruTool = GetUltraTool(eCommand.ToString());

            // Hold it
            ultraToolbar = mruTool;
		    
            // Do we have a tool?
			if( ultraToolbar != null)
			{
				// Open
				if (m_appSettings.CheckMRU(this, ultraToolbar.SharedProps.Caption, true))
                    OnAppOpenCase(ultraToolbar.SharedProps.Caption, false, false, true);

			}
		}
        

		/// <summary>
        /// Opens the Print dialog box.
        /// </summary>
        private void OnAppPrint() 
		{
            RENLAREL.OblaRo.CSLib.COCObjects Objects = null;

            Objects = GetPrintCmdObjects();

            // Anything to print?
            if( Objects != null )
               Print(Objects);
		}

        /// <summary>
        /// Reloads the case database from disk
		/// </summary>
        private void OnAppReloadDatabase()
		{
			if(m_caseDatabase == null)
                return;

			// CxL1Records is null until a case is loaded. With no case open there is nothing to
			// reload.
			if(m_caseDatabase.CxL1Records == null)
                return;

            // Reload
            OnAppOpenCase(m_caseDatabase.Folder, false, true, false);
        }

        /// <summary>
        /// Saves the current window layout in a workspace file
		/// </summary>
        private void OnAppSaveWorkspace()
		{
			// The keyboard hook is off while the dialog is up, so keys typed into it are not
			// routed to the views.
			SaveFileDialog dlgSave = null;

            try
            {
                dlgSave = new SaveFileDialog();

				dlgSave.AddExtension = true;
				// DefaultExt is given without the dot. With AddExtension, a name typed without an
				// extension is saved as .uws.
				dlgSave.DefaultExt = "uws";
				dlgSave.CheckPathExists = true;
				dlgSave.OverwritePrompt = true;
				dlgSave.Filter = "Custom Layouts (*.uws)|*.uws|" +
					"All Layouts (*.uws,*.dws)|*.uws;*.dws|All Files (*.*)|*.*";
                dlgSave.InitialDirectory = m_strAppDataFolder;

                // Make sure hook is off
                DisableKeyboardHook(true);

                // Show the save dialog
                if((dlgSave.ShowDialog() == DialogResult.OK) &&
                    SaveWorkspace(dlgSave.FileName, false)) 
                {
                    // LastWorkspace only changes after a successful save. OnAppOpenCase loads it
                    // for the next case when no workspace view is restored.
                    if(m_appSettings != null)
                        m_appSettings.LastWorkspace = dlgSave.FileName;
                }
            }
            catch(Exception e)
            {
                // Fire event
                m_sysEventTrigger.FireDiagnostic(this, "OnAppSaveWorkspace", e);
            }
            finally
            {
                // We're done
                DisableKeyboardHook(false);
            }
        }

        private void OnAppShowWorkspaceBar()
        {
            UltraToolbar toolbar = null;
            ToolBase tool = null;

            try 
            {
                // Shortcut
                toolbar = GetUltraToolbar(APP_ULTRA_KEY_WORKSPACE_BAR);
                if(toolbar != null) 
                {
                    // Toggle visiblity
                    toolbar.Visible = (toolbar.Visible == false);

                    // Update the tool
                    tool = GetUltraTool(EAppCommands.ShowWorkspaceBar);
                    if(tool != null) 
                    {
                        // Show the ARROW-UP
                        if(toolbar.Visible == true) 
                        {
                            tool.SharedProps.AppearancesSmall.AppearanceOnToolbar.Image = 0;
                            tool.SharedProps.ToolTipText = "Hide Workflow Ribbon";
                        }
                        
                        // Show the ARROW-DOWN
                        else 
                        {
                            tool.SharedProps.AppearancesSmall.AppearanceOnToolbar.Image = 1;
                            tool.SharedProps.ToolTipText = "Show Workflow Ribbon";
                        }
                    }
                }
            }
            catch(Exception e) 
            {
                // Fire event
                m_sysEventTrigger.FireDiagnostic(this, "OnAppShowWorkspaceBar", e);
            }
        }

        /// <summary>
        /// Shows all windows
		/// </summary>
        private void OnAppShowAll()
		{
			// The empty catch means a throw part-way leaves the remaining views as they were and
			// skips SetViewStates.
			try
			{
				// Show all views true silent + suspend is false
                SetAppViewVisible(EOCAppViews.VS_WORKSPACES,true,false,false);
                SetAppViewVisible(EOCAppViews.VS_BARCODES,true,false,false);
                SetAppViewVisible(EOCAppViews.VS_SEARCH,true,false,false);
                SetAppViewVisible(EOCAppViews.VS_TRANSCRIPTS,true,false,false);

                SetAppViewVisible(EOCAppViews.VS_RELATIONS,true,false,false);
                SetAppViewVisible(EOCAppViews.VS_DOCUMENTS,true,false,false);
                SetAppViewVisible(EOCAppViews.VS_INDEXES,true,false,false);
                SetAppViewVisible(EOCAppViews.VS_EXHIBIT_LISTS,true,false,false);

                SetAppViewVisible(EOCAppViews.VS_MEDIABAR,true,false,false);
				// View states are refreshed once, after all views are shown, not after each one.
				SetViewStates();
			}
			catch{}
		}
         
        /// <summary>
        /// Toggles an individual view on and off
		/// </summary>
        private void OnAppToggleVisibility(EAppCommands eCommand)
		{
			// VS_COUNT is the "no view" value, and GetAppViewId also returns it for commands that
			// map to no view.
			EOCAppViews eView = EOCAppViews.VS_COUNT;
			DockablePaneBase pane = null;
		    
			try 
			{
				if((eView = GetAppViewId(eCommand)) != EOCAppViews.VS_COUNT) 
				{
					if((pane = GetPane(eView)) != null) 
					{
						// An open pane is closed; a closed pane is reopened with the third
						// argument true.
						if(pane.Closed == false) 
							SetAppViewVisible(eView, false, false, false);
						else 
							SetAppViewVisible(eView, true, true, false);
                    
						SetViewStates();
					}
				}
			}
			catch(Exception e) 
			{
				m_sysEventTrigger.FireError(this, "OnAppToggleVisibility", 
					m_errFormatter.Message(EF_ON_APP_TOGGLE_VISIBILITY, eView), e);
			}
		}

        #region OCView Event handlers
        //--------------------------------------------------------------------
		// OCView Event Handlers
        //--------------------------------------------------------------------

        /// <summary>
        /// Called when an view class raises the Command event
        /// </summary>
		private void OnOCCommand(object O, RENLAREL.OblaRo.CSLib.COCCommandArgs Args) 
		{
			// Commands not listed here are silently ignored.
			switch( Args.Command) 
			{
                case EOCCommands.CMD_ACTIVATE:
                    OnCmdActivate(O,Args);
                    break;

				case EOCCommands.CMD_START_DRAG:
				    OnCmdStartDrag(O,Args);
				    break;

				case EOCCommands.CMD_FINISH_DRAG:
				    OnCmdFinishDrag(O,Args);
				    break;

				case EOCCommands.CMD_ACCEPT_DROP:
				    OnCmdAcceptDrop(O,Args);
				    break;

				case EOCCommands.CMD_REGISTER_FILES:
				    OnCmdRegisterFiles(O,Args);
				    break;

				case EOCCommands.CMD_OPEN:
				    OnCmdOpen(O,Args);
				    break;

				case EOCCommands.CMD_COPY:
				    OnCmdCopy(O,Args);
				    break;

				case EOCCommands.CMD_UPDATE: 
				    OnCmdUpdate(O,Args);
				    break;

				case EOCCommands.CMD_DELETE:
				    OnCmdDelete(O,Args);
				    break;

				case EOCCommands.CMD_REORDER:
				    OnCmdReorder(O,Args);
				    break;

				case EOCCommands.CMD_ADD:
				    OnCmdAdd(O,Args);
				    break;

				case EOCCommands.CMD_MOVE:
				    OnCmdMove(O,Args);
				    break;

				case EOCCommands.CMD_MERGE:
				    OnCmdMerge(O,Args);
				    break;

				case EOCCommands.CMD_ADD_TO_ACTIVE_PRESENTATION:
					OnCmdAddToActivePresentation(O,Args);
				    break;

				case EOCCommands.CMD_ADD_TO_LIVE_NOTEBOOK:
                    OnCmdAddToLiveNotebook(O,Args);
                    break;
					
				case EOCCommands.CMD_SCRUBBER:
					OnCmdScrubber(O,Args);
				    break;

				case EOCCommands.CMD_HELP:
				    OnCmdHelp(O,Args);
				    break;

				case EOCCommands.CMD_PRINT:
				    OnCmdPrint(O,Args);
				    break;

                case EOCCommands.CMD_ADD_LISTENER:
                    OnCmdAddListener(O, Args);
                    break;

                case EOCCommands.CMD_REMOVE_LISTENER:
                    OnCmdRemoveListener(O, Args);
                    break;

				case EOCCommands.CMD_EDIT_DESIGNATION:
					OnCmdEditDesignation(O,Args);
					break;

                case EOCCommands.CMD_EXPORT:
                    OnCmdExport(O, Args);
                    break;
                case EOCCommands.CMD_IMPORT:
                    OnCmdImport(O,Args);
                    break;
				case EOCCommands.CMD_RENUMBER_BARCODES:
					OnCmdRenumberBarcodes(O, Args);
					break;

				case EOCCommands.CMD_GENERATE_REPORT:
					OnCmdGenerateReport(O,Args);
					break;

				case EOCCommands.CMD_READ_TEXTBLOCKS:
					OnCmdOpenFileExplorer(O,Args);
					break;

				case EOCCommands.CMD_OPEN_STYLIST:
					OnCmdOpenStylist();
					break;

				case EOCCommands.CMD_SET_LIVE_NOTEBOOK:
					OnCmdSetLiveNotebook(O,Args);
					break;

                case EOCCommands.CMD_SET_MEDIADESKTOP_VISIBLE:
                    OnCmdSetMediaDesktopVisible(Args);
                    break;

				case EOCCommands.CMD_OPTIMIZE_PAGE_NOW:
					OnCmdOptimizePageNow(O,Args);
					break;
            }
        }

        /// <summary>
        /// Called when an OblaRo component receives a window message
        /// </summary>
        private bool OnAppWndMessage(object O, EOCAppWndMessages eWndMessage, ref Message rMsg)
        {
            bool bHandled = false;

            switch(eWndMessage)
            {
                // WParam carries the EOCCommands value and LParam an int argument. On a 64-bit
                // process, the explicit IntPtr-to-int cast throws OverflowException if either
                // value does not fit in 32 bits.
                case EOCAppWndMessages.CMD_WM_ASYNC_COMMAND:
                    OnWMAsyncCommand((EOCCommands) (int) rMsg.WParam, 
                        (int) rMsg.LParam);

                    // Only the async command is claimed. Any other message returns false and is
                    // left to the caller.
                    bHandled = true;
                    break;

                default:
                    break;
            }

            return bHandled;
        }

        /// <summary>
        /// Called when an OblaRo component receives a key down message
        /// </summary>
        private void OnOCKeyDown(object O, System.Windows.Forms.Keys eKey, 
			System.Windows.Forms.Keys eModifiers, ref bool bProcessed)
        {
            // bProcessed is cleared before anything else, so every early return reports the key as
            // unhandled.
            COCBaseView view = null;

            // Good as false
            bProcessed = false;

            try 
            {
                // Bail if hook is disabled
                if(m_appSettings == null || m_appSettings.DisableKeyboardHook == true)
                    return;

                // Shortcut
                view = GetActiveView();
                // Only the active view sees the key. With no active view it stays unprocessed.
                if(view != null) 
                    bProcessed = view.OnKeyDown(eKey, eModifiers);
            }
            catch(Exception e) 
            {
                // Fire event
                m_sysEventTrigger.FireDiagnostic(this, "OnOCKeyDown", 
				    "Ex: " + e);
            }
        }
		/// <summary>
        /// Called when an OblaRo component receives a key message
        /// </summary>
        private void OnOCAccelerator(object O, EOCAccelerators eAccelerator, ref bool bProcessed)
        {
            // Get the active view
            COCBaseView actView = GetActiveView();
            bool bDoDefault = true;

            // Bail if hook is disabled
            if(m_appSettings != null && m_appSettings.DisableKeyboardHook == false)
            {
                // Every accelerator counts as handled unless its case overwrites this.
                // EOK_SEND_TO_LIVE and EOK_APP_SET_PREFERENCES always report true. When settings
                // are null or the hook is disabled, bProcessed keeps whatever value the caller
                // passed in.
                bProcessed = true;

                // Process
                switch(eAccelerator)
                {
                    case EOCAccelerators.EOK_NEW_CASE:
                        OnAppOpenCase("", true, false, false); 
                        break;

                    case EOCAccelerators.EOK_OPEN_CASE:
                        OnAppOpenCase("", false, false, false); 
                        break;

                    case EOCAccelerators.EOK_RELOAD_CASE:
                        OnAppReloadDatabase(); 
                        break;

                    // This only acts when no case is loaded; it then opens the most recent MRU
                    // entry. With a case already open, it does nothing but still reports the key
                    // processed.
                    case EOCAccelerators.EOK_OPEN_WORKSPACE:

						// 7/23/2011 might have been created on demand by c# program
                        if (m_caseDatabase == null || m_caseDatabase.CxL1Records == null)
                        {
							// Open most recent case
							if(m_appSettings.MRU.Count > 0)
								OnAppOpenCase(m_appSettings.MRU[0].ToString(), false, false, true); 
                        }

                        break;

                    case EOCAccelerators.EOK_WORKSPACES:
                        SetAppViewVisible(EOCAppViews.VS_TRANSCRIPTS,true,true,false);
                        break;

                    case EOCAccelerators.EOK_TRANSCRIPTS:
                        SetAppViewVisible(EOCAppViews.VS_DOCUMENTS,true,true,false);
                        break;

                    case EOCAccelerators.EOK_SEARCH:
                        SetAppViewVisible(EOCAppViews.VS_SEARCH,true,true,false);
                        break;

                    case EOCAccelerators.EOK_PLAY:
                    case EOCAccelerators.EOK_STOP:
                    case EOCAccelerators.EOK_READ_TEXTBLOCKS:
						 
						// The search view gets the key if the active view declines it or there is
						// no active view. Its return value is ignored, so bProcessed stays false
						// in that case.
						if (actView != null)
							bProcessed = actView.OnPressAccelerator(eAccelerator);

						// if nobody else handles it let the search view go for it
						if (!bProcessed || actView == null)
						{
							if (m_appViews != null && m_appViews[(int)EOCAppViews.VS_SEARCH] != null)
								m_appViews[(int)EOCAppViews.VS_SEARCH].OnPressAccelerator(eAccelerator);
						}

                        break;

                    case EOCAccelerators.EOK_PRESENTATION:

						// if the actview is null or isn't in edit mode
						// zip to the transcript
						if (actView != null)
						{
							// A view in edit mode gets nothing and the key is reported
							// unprocessed, so the edit control keeps it.
							if (!actView.IsInEditMode())
							{
								bProcessed = actView.OnPressAccelerator(eAccelerator);
								bDoDefault = !bProcessed;
							}
							else
							{
								bDoDefault = false;
								bProcessed = false;
							}
						}
						else
						{
							bDoDefault = true;
							bProcessed = false;
						}

						// if nobody else cares, go on and select the workspaces view
						if (bDoDefault && m_appViews != null && m_appViews[(int)EOCAppViews.VS_WORKSPACES] != null )
						{
							// The workspaces view is only brought forward when it is not itself in
							// edit mode; otherwise the key stays unprocessed.
							if( !m_appViews[(int)EOCAppViews.VS_WORKSPACES].IsInEditMode())
							{
								// Show MediaDesk/Presentation Designer
								SetAppViewVisible(EOCAppViews.VS_WORKSPACES,true,true,false);
								bProcessed = m_appViews[(int)EOCAppViews.VS_WORKSPACES].OnPressAccelerator(eAccelerator);
							}
							else
								bProcessed = false;
						}

                        break;

                    case EOCAccelerators.EOK_INDEXES:

						if (actView != null)
							bProcessed = actView.OnPressAccelerator(eAccelerator);

						break;

                    case EOCAccelerators.EOK_SEND_TO_LIVE:
						SendToLive(null,null);
                        break;
				
					// The view's return value is ignored here, so these two keys always report
					// processed.
					case EOCAccelerators.EOK_TOGGLE_WORKSPACE_BAR:
					case EOCAccelerators.EOK_TOGGLE_VISIBILITY:
						if (actView != null)
							actView.OnPressAccelerator(eAccelerator);
                        break;

					// Print falls back to the application print dialog when there is no active
					// view or the view does not take the key.
					case EOCAccelerators.EOK_PRINT:
                        if(actView != null)
                            bProcessed = actView.OnPressAccelerator(eAccelerator);

                        // Default
                        if(bProcessed == false)
                            OnAppPrint();
                            
						break;

                    case EOCAccelerators.EOK_APP_SET_PREFERENCES:
                        OnCmdOpenStylist();
                        break;

                    case EOCAccelerators.EOK_FIND:
                    case EOCAccelerators.EOK_GENERATE_REPORT:

						if (actView != null) 
							bProcessed = actView.OnPressAccelerator(eAccelerator);
						else
							bProcessed = false;

						break;
                }
            }
        }        

        #endregion OCView Event handlers
        #region Helper methods
        //--------------------------------------------------------------------
        // Helper methods
        //--------------------------------------------------------------------

        /// <summary>
		/// Enables/Disables legacy code const for preventing dotnet controls from 
		/// handling caught keyboard events
        /// </summary>
        /// <param name="bDisable">
        ///		true if hook is to be disabled
        /// </param>
        private void DisableKeyboardHook(bool bDisable)
		{
			// This is a no-op when settings are null. While the flag is true, OnOCKeyDown and
			// OnOCAccelerator ignore keys.
			if(m_appSettings != null)
                m_appSettings.DisableKeyboardHook = bDisable;
        }

		/// <summary>
        /// Gets folder for a CXL10 case. If the case database is to be created,
        /// we prompt the user to enter a brief name. OK to call if a case already open.
        /// </summary>
        /// 
        /// <param name="strFolder">
        ///		[in] Folder path used to seed BrowserFolderDialog
        /// 
        ///		[out] Folder path selected by user
        /// </param>
        /// 
        /// <param name="bCreate">
        ///		[in] true if we are creating a new case. In this instance,
        ///		[short-circuit the BrowserFolderDialog and display a standard
        ///		[folder select dlg.
        ///		
        ///		[out] true if sequence ends in a valid case creating folder
        /// </param>
        /// 
        /// <param name="strBriefName">
        ///		[out] Valid brief name entered by user if strFolder is a new folder
        /// </param>
        /// 
        /// <returns>
        /// true if folder of a valid case is selected
        /// </returns>
        private bool GetCaseFolder(ref string strFolder, ref bool bCreate, ref string strBriefName)
		{
			string strMsg = "";
			VistaFolderBrowserDialog dlgBrowserFolder = null;
			string strFolderSpec = null;
			CFCreateCase wndCreateCase = null;
			bool bSuccess = false;

			// Make sure hook is off
			DisableKeyboardHook(true);

			// A cancel returns from inside the try, so the finally still re-enables the keyboard
			// hook.
			try
			{
                // Get the folder specification
				while(true)
                {
					if( bCreate == false )
					{
						// Show the browser
						if( dlgBrowserFolder == null)
						{
							// The dialog is created once and reused. After a rejected folder, it
							// reopens at the last selected path instead of the seed.
							dlgBrowserFolder = new VistaFolderBrowserDialog();
						    
							dlgBrowserFolder.ShowNewFolderButton = false;
                       
							if(strFolder != null)
								dlgBrowserFolder.SelectedPath = strFolder;
						}
                    
						// Result?
						if(dlgBrowserFolder.ShowDialog(this) == DialogResult.Cancel)
                           
							// User canceled
							break;
                    
						// Convert the selected path to an acceptable folder
						strFolderSpec = dlgBrowserFolder.SelectedPath;

						// Approve it as a case folder?
						if( m_caseDatabase.CaseExists(strFolderSpec) == false)
						{
							// No?
							strMsg = string.Format("{0} does not contain an OblaRo database.", 
								strFolderSpec);

							// An invalid folder only warns; the loop then shows the browser again
							// until the user picks a case folder or cancels.
							MessageBox.Show(MsgBoxWnd, strMsg, "", MessageBoxButtons.OK, 
								MessageBoxIcon.Warning);
						}
						else
						{
							// Valid case
							strFolder = strFolderSpec;
							bSuccess = true;
							break;
						}
					}
					else
					{
						// Show the create case dialog
						if(wndCreateCase == null)
						{
							// Created once, so a reopened create dialog keeps what the user
							// already typed.
							wndCreateCase = new CFCreateCase();
						    
							wndCreateCase.SetParentFolder(strFolder);
						}
                    
						// Result?
						if(wndCreateCase.ShowDialog(this) == DialogResult.Cancel)
						{
                           
							// User canceled
							return false;
						}
                    
						// One more check to allow the database object layer derived
						// from the base case database class to specialize the valid case test
						if(m_caseDatabase.CaseExists(wndCreateCase.GetCaseFolderSpec()) == true)
						{
							// Already a case?
							bCreate = false;
							strFolder = wndCreateCase.GetCaseFolderSpec();
							// There is no break here: bCreate is now false, so the next pass of
							// the loop shows the folder browser seeded from strFolder.
							bSuccess = true;
						}
						else
						{
							// Selected folder is not a Single Document case and the
							// database object layer derived from the base case database 
							// class doesn't like it.
							break;
						}
					}
            
				}
                
				// With bCreate still true, the create dialog was accepted for a folder that holds
				// no case. wndCreateCase is therefore non-null here.
				if( bCreate == true)
				{
					// Must have valid folder and brief name
					strFolder = wndCreateCase.GetCaseFolderSpec();
					strBriefName = wndCreateCase.BriefName;
                    bSuccess = true;
				}
			}
			catch(Exception e)
			{
				m_sysEventTrigger.FireError(this, "GetCaseFolder", m_errFormatter.Message(EF_GET_CASE_FOLDER_EX), e);
			}
			finally
			{
				// We're done
				DisableKeyboardHook(false);
            }

            return bSuccess;
		}

        /// <summary>
        /// Shows / updates the Print dialog box
        /// </summary>
        /// <param name="printObjects">
        ///		OCObjects to print. If null, the user selects from a list
        ///		within the print window.
        /// </param>
		private void Print(RENLAREL.OblaRo.CSLib.COCObjects printObjects) 
		{
            // The queue's prior state is recorded so it is only unpaused if it was running before
            // this method paused it.
            bool bPaused = false;
            
            try 
            {
                // Suspend the processing queue
                bPaused = m_processingQueue.IsPaused;
                if(bPaused == false)
                    m_processingQueue.Pause(false);

                // Create window
                if(m_wndPrinter == null) 
                {
                    // Create
                    m_wndPrinter = new CFPrinter();

                    // Diagnostic/Error event cascade
                    m_wndPrinter.SysEventTrigger.DiagnosticEvent += new
                        OCSysDiagnosticHandler(OnDiagnostic);

                    // The handlers are attached once, because the printer window is created once
                    // and reused on later calls.
                    m_wndPrinter.SysEventTrigger.ErrorEvent += new
                        OCSysErrorHandler(OnError);

                    // Initialize
                    m_wndPrinter.AppSettings = m_appSettings;
                    if(m_wndPrinter.Initialize() == false) 
                    {
                        // Shouldn't happen
                        m_wndPrinter.Dispose();
                        // Clearing the field makes the next call try to create and initialize the
                        // window again.
                        m_wndPrinter = null;
                        return;
                    }
                }

                // Pass database
                m_wndPrinter.CaseDatabase = m_caseDatabase;

                // Pass user selections
                m_wndPrinter.UserSelections = printObjects;

                // Make sure keyboard hook is off
                DisableKeyboardHook(true);
                
                // Show the window
                m_wndPrinter.ShowDialog();

                // Restart the queue?
                if(bPaused == false)
                    m_processingQueue.Unpause();
            }
            catch(Exception e) 
            {
                // Fire event
                m_sysEventTrigger.FireError(this, "Print", 
					"Exception raised while printing: ", e);
            }
            finally
            {
                // Make sure keyboard hook is enabled
                DisableKeyboardHook(false);
            }
        }

        /// <summary>
		/// Gets OCObjects to print from the currently active view of the
		/// workspace. UI command handlers call this to get Objects to pass
		/// to the print dlg box from an "Add To List" button click. If the
		/// return value is not null, the print dlg box uses the OCObjects
		/// returned as the seed list i.e. the objects to print when the
		/// [Add to List] button is clicked.
        /// </summary>
        private RENLAREL.OblaRo.CSLib.COCObjects GetPrintCmdObjects() 
		{
            COCBaseView activeView = GetActiveView();
            RENLAREL.OblaRo.CSLib.COCObjects Objects = null;

            // With no active view, the result is null and the print window lets the user choose.
            if(activeView != null) 
            {
                // Get selections
                Objects = activeView.GetCmdPrintObjects();

                // A list with nothing in it is no selections at all
                if(Objects != null && Objects.Count == 0)
                    Objects = null;
            }

            return Objects;
        }
        #endregion Helper methods

		/// <summary>
		/// If there is a command line, look at it
        /// </summary>
        private void ProcessCommandLine(COCAppCmdLine cmdLine)
        {
            // Nothing?
            if(cmdLine == null)
                return;

            try
            {
                // Must have case folder
                if(cmdLine.CaseFolder != null && cmdLine.CaseFolder.Length > 0)
                {
                    // Case already open?
                    if(m_caseDatabase != null && 
                        m_caseDatabase.CxL1Records != null)
                    {
                        // Same as open case?
                        if(string.Compare(m_caseDatabase.Folder, 
                            cmdLine.CaseFolder, true) != 0)
                        {
                            // The compare ignores case, so the open case given with different
                            // casing is not reopened.
                            OnAppOpenCase(cmdLine.CaseFolder, false, 
                                false, false);
                        }
                    }
                    else
                    {
                        OnAppOpenCase(cmdLine.CaseFolder, false, 
                            false, false);
                    }
                }
            }
            catch(Exception e)
            {
                // Fire event
                m_sysEventTrigger.FireDiagnostic(this, "ProcessCommandLine", 
				    "Ex: " + e);
            }
        }

		/// <summary>
		/// strSource must not be null: calling Replace on a null string throws
		/// NullReferenceException.
		/// </summary>
		private string Scrub(string strSource)
		{
			string strOutput = strSource;

			// 4.5.2 Updated for OC
			strOutput = strOutput.Replace("DALNOTIX Consulting", "OblaRo Technology");
			// Replace is ordinal and case-sensitive, so each spelling needs its own call. The
			// two-word phrase on the line above must be replaced before its first word alone.
			// Otherwise the first word is rewritten and the longer phrase can never match.
			strOutput = strOutput.Replace("DALNOTIX", "RENLAREL");
			strOutput = strOutput.Replace("TrialMax", "OblaRo");
			strOutput = strOutput.Replace("Trialmax", "OblaRo");
			strOutput = strOutput.Replace("trialmax", "oblaro");
			// Longer or differently cased variants are each listed on their own line, because one
			// Replace call never matches another casing.
			strOutput = strOutput.Replace("TMAX","OC");
			strOutput = strOutput.Replace("TMAx","OC");
			strOutput = strOutput.Replace("TMax","OC");
			strOutput = strOutput.Replace("Tmax","OC");
			strOutput = strOutput.Replace("tmax","oc");

			return strOutput;
		}

		/// <summary>
		/// reduces application disclosure
		/// </summary>
		private void Scrub( RENLAREL.OblaRo.CSLib.COCSysEventArgs Args )
		{
			// Args is changed in place, so every handler, window and log that receives these args
			// later sees only the scrubbed text.
			Args.Details = Scrub(Args.Details);
			Args.Exception = Scrub(Args.Exception);
			Args.Message = Scrub(Args.Message);
			Args.Name = Scrub(Args.Name);
			Args.Source = Scrub(Args.Source);

			if(Args.Objects != null)
			{
				foreach(RENLAREL.OblaRo.CSLib.COCSysEventObject EventObject in Args.Objects)
				{
					EventObject.Name = Scrub(EventObject.Name);
					EventObject.Value = Scrub(EventObject.Value);
				}
			}
		}


		#region System event handlers
		//--------------------------------------------------------------------
		// System Event Handlers
		//--------------------------------------------------------------------

		/// <summary>
		/// Called when the a diagnostic message is fired by the application
		/// </summary>
        private void OnDiagnostic(object O, RENLAREL.OblaRo.CSLib.COCSysEventArgs Args)
		{
			// With diagnostics disabled, the event is dropped entirely: not scrubbed, shown or
			// logged. m_appSettings must be non-null here.
			if(m_appSettings.EnableDiagnostics == true)
			{
				// Must scrub private info
				Scrub(Args);

                // Add to diagnostic window
                if(m_wndDiagnostics != null)
                    m_wndDiagnostics.Add(Args);

                // Write to diagnostic log?
                if(m_appDiagnostics != null && m_appSettings.LogDiagnostics == true)
				    m_appDiagnostics.Write(Args);
			}
        }

        /// <summary>
        /// Called when the a error message is fired by the application
        /// </summary>
        private void OnError(object O, RENLAREL.OblaRo.CSLib.COCSysEventArgs Args)
        {
            bool bVisible = false;
            CFErrorMessage wndError = null;

			// Must scrub private info
			Scrub(Args);

            // Display a message?
            if((bVisible == false) && (m_bTerminating == false) && 
                (Args.Visible == true) && (m_appSettings.ShowErrorMessages == true))
            {
                // Presentation here is really of secondary importance; therefore,
                // we go with a MessageBeep and a simple popup dialog
                RENLAREL.Win32.User.MessageBeep(48);

                // Create and show the window
                wndError = new CFErrorMessage();
                wndError.SetControls(Args);
                // The dialog is modal, so the error is only added to the window and log after the
                // user dismisses it.
                wndError.ShowDialog(MsgBoxWnd);
            }

            // Add to error window if present
            if((m_bTerminating == false) && (m_wndErrors != null) && 
                (O != m_wndErrors))
            {
                // The sender check stops an error raised by the error window itself from being
                // added back into that window. The same check is applied to the error log below.
                m_wndErrors.Add(Args);
            }

            // Write to the error log if present
            if((m_appErrors != null) && (O != m_appErrors))
			    m_appErrors.Write(Args);
        }

        #endregion System Event handlers

        #region Dockmanager event handlers
        //--------------------------------------------------------------------
        // DM Event Handlers
        //--------------------------------------------------------------------

        /// <summary>
        /// Called when the user or application changes the window pane
        /// </summary>
        private void OnDMPaneActivate(object sender, ControlPaneEventArgs e)
        {
            // Tell the pane
            if(e.Pane != null && e.Pane.Control != null)  
            {
                // The cast throws InvalidCastException for any pane control that is not a
                // COCBaseView; the empty catch swallows it so SetViewStates below still runs.
                try
                {
                    ((COCBaseView) e.Pane.Control).OnPaneActivate();
                }
                catch{}
            }

            // Update visibility and UI status
            SetViewStates();
        }
        /// <summary>
        /// Same pattern as activation: a pane control that is not a COCBaseView throws on the cast,
        /// the empty catch swallows it, and SetViewStates still runs.
        /// </summary>
        private void OnDMPaneDeactivate(object sender, ControlPaneEventArgs e)
        {
            // Tell the pane
            if(e.Pane != null && e.Pane.Control != null)  
            {
                try
                {
                    ((COCBaseView) e.Pane.Control).OnPaneDeactivate();
                }
                catch{}
            }

            // Update visibility and UI status
            SetViewStates();
        }
        private void OnDMAfterPaneButtonClick(object sender, PaneButtonEventArgs e)
        {
            // When an AutoHidden pane's Pushpin button is pressed while the
            // the pane is in its Floating state, the close button gets shown
            // in the caption... which doesn't behave the same was the close
            // button would in the auto hide state! The user clicks it and the
            // window disappears but it's not closed; the result is that getting
            // it back is CONFUSING! So, here we add the AutoHidden pane to the
            // active window when the user clicks the pane's push-pin button and
            // it becomes a floating view, tabbed with whatever tab group is active.
            if(e.Pane == m_appDockManager.ActivePane)
                e.Pane.DockAreaPane.Activate();

            // Update visibility and UI status
            SetViewStates();
        }
        private void OnDMInitializePane(object sender, InitializePaneEventArgs e)
        {
        }
        private void OnDMAfterDockChange(object sender, PaneEventArgs e)
        {
        }
        #endregion Dockmanager event handlers

        #region Toolbar event handlers
        //--------------------------------------------------------------------
        // Toolbar Event Handlers
        //--------------------------------------------------------------------

        // Called when a toolbar button is clicked.
        private void OnToolClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
        {
            // Keys resolve in order: app commands, then standard workspaces, then custom ones. A
            // key found in both workspace lists opens the standard workspace.
            EAppCommands eCommand = EAppCommands.Invalid;
            COCWorkspace workspace = null;
            bool cust = false;

            // 9/16/2004 To force a uiToolClick event to fire
            // I was having to escape to true when playing with the auto-size
            // control while on the Workspace Wizard. This was
            // causing the toolbar Click event to increment the
            // layout index.

            // This boolean value disables that behaviour now.
            if (!m_bIgnoreToolClick)
            {
                if ((eCommand = GetCommand(e.Tool.Key)) != EAppCommands.Invalid)
                    OnAppCommand(eCommand);
                else
                {

                    if ((m_appWorkspaces != null) && (m_appWorkspaces.Count > 0))
                        workspace = m_appWorkspaces.FindKey(e.Tool.Key);

                    if (workspace == null && (m_appCustomWorkspaces != null) && (m_appCustomWorkspaces.Count > 0))
                    {
                        workspace = m_appCustomWorkspaces.FindKey(e.Tool.Key);
                        // cust tells OnAppClickWorkspace which list the workspace came from.
                        if (workspace != null)
                            cust = true;
                    }


                    if (workspace != null)
                        OnAppClickWorkspace(workspace, cust);
                }
            }
        }
        #endregion Toolbar event handlers

        /// <summary>
        /// Called before a UltraToolbar drops down
        /// </summary>
        private void OnBeforeToolbarListDropdown(object sender, Infragistics.Win.UltraWinToolbars.BeforeToolbarListDropdownEventArgs e)
        {
			// Turn off dropdown for MRU files
			e.Cancel = true;
        }

    } // class COCAppForm
} // RENLAREL.OblaRo.App
