using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

using Microsoft.Win32;

using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using OblaRo.Core.Extensions;

using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.Database;
using RENLAREL.OblaRo.Base.Views;
using RENLAREL.OblaRo.Views;
using RENLAREL.OblaRo.OCX;

using OblaRo.Processing;
using OblaRo.UI.Forms;

using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.AppStyling;
using Infragistics.Win.AppStyling.Runtime;
using Infragistics.Win.UltraWinDock;
using Infragistics.Win.UltraWinToolbars;

using _DRect = System.Drawing.Rectangle;

namespace RENLAREL.OblaRo.App
	{
	public partial class COCAppForm : Form
		{
		#region Private Methods

			private void InitializeDatabase(COCCaseDatabase caseDatabase)
			{
				m_sysEventTrigger.Attach(caseDatabase.SysEventTrigger);
				caseDatabase.OCCommandEvent += OnOCCommand;
				caseDatabase.MediaTypes = m_mediaTypes;
				caseDatabase.SourceTypes = m_sourceTypes;
				caseDatabase.RegisterSettings = m_registerSettings;
				caseDatabase.AppSettings = m_appSettings;
				caseDatabase.OcxVideo = m_ocxVideo;
				caseDatabase.AppViewId = 12;

				m_processingStatus.ErrorsChanged += OnCrawlerStatusErrorsChanged;
				m_processingQueue.Progress += OnProcessingQueueProgress;
				m_processingQueue.Error += OnProcessingQueueError;
				// Every handler is attached before Start, so the first progress or error events
				// are not missed.
				m_processingQueue.Start();
			}

		private void OnCrawlerStatusErrorsChanged(object sender, EventArgs e)
		{
			try
			{
				// Get the error count and refresh tool
					int errorCount = m_processingStatus.GetErrorCount();
					// While terminating, the toolbar is not queried, and every later use of the
					// tool checks for null.
					var tool = m_bTerminating ? null : (ButtonTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_BACKGROUND_QUEUE_ERRORS);
				
					// The n0 format groups digits by culture. A count of 1 gives "1 Error", and
					// 1500 gives "1,500 Errors" under English cultures.
					if (errorCount > 0)
					{
						// Set tooltip
							if (tool != null) tool.SharedProps.ToolTipText = "Click to view errors";
						
						// Set tool caption to show count (_1 errors_ or _1 error_)
							if (tool != null) tool.SharedProps.Caption = "{0:n0} Error{1}".F(errorCount, (errorCount == 1) ? "" : "s");

						// Make the tool visible on the toolstrip
							if (tool != null) tool.SharedProps.Visible = true;
					}
					else
					{
						// If no errors, hide the tool
						//
						// The visibility is also changed when the form is in the process of closing.
						// The toolbar will not be available in that case and trying to access it will
						// throw and exception. This fixes a crash when closing the app while the crawler
						// would issue an error.

							if (tool != null) tool.SharedProps.Visible = false;
					}
				}
			catch 
			{
				// no-op
			}
		}

			/// <summary>
			/// Queue events can arrive on a worker thread, so the logging and error firing are
			/// marshalled to the UI thread when possible.
			/// </summary>
			private void OnProcessingQueueError(object sender, ProcessingErrorEventArgs e)
			{
				MethodInvoker targetMethod = delegate
				{
					// Log error in status window
					m_processingStatus.AddError(e.Exception);

					// Trigger event
					m_sysEventTrigger.FireError(this, "OnProcessingQueueError", (e.Exception != null) ? e.Exception.ToString() : e.Message, false);
				};

				// Invoke method
				try
				{
					// After disposal, nothing further is done with the event.
					if (this.IsDisposed) return;

					// While terminating, BeginInvoke is not used and the delegate runs on the
					// calling thread instead.
					if (this.InvokeRequired && !m_bTerminating)
					{
						// BeginInvoke does not wait, so the queue thread is never held by UI work.
						this.BeginInvoke(targetMethod);
					}
					else
					{
						targetMethod();
					}
				}
				catch
				{
				}
			}

			private void OnProcessingQueueProgress(object sender, ProcessingProgressEventArgs e)
			{
				MethodInvoker targetMethod = delegate
				{
					try
					{
						var tool = m_bTerminating ? null : (ButtonTool)this.GetUltraTool("BackgroundQueue");
						ProcessingQueue queue = sender as ProcessingQueue;
						ProcessingQueueItem queueItem = sender as ProcessingQueueItem;

					// PercentComplete is a fraction from 0 to 1, and the int cast truncates. With
					// 0.425 done, Total 20 and Remaining 7, the caption reads "Optimizing Page 13
					// of 20 (42%)...".
					if (queue != null && queue.IsRunning && e.PercentComplete < 1)
					{
						string s = null;

						if (!queue.IsPaused)
						{
							s = "(" + (int)(e.PercentComplete * 100.0) + "%)...";
						}
						else
						{
							if (tool != null) tool.SharedProps.ToolTipText = "Click to resume page optimization";
							// IsPausing covers the time between a pause request and the queue
							// actually stopping.
							s = (queue.IsPausing) ? "(Pausing)" : "(Paused)";
						}

						if (tool != null) tool.SharedProps.Caption = "Optimizing Page {0:n0} of {1:n0} {2}".F(queue.Total - queue.Remaining, queue.Total, s);
						if (tool != null) tool.SharedProps.Visible = true;
					}
					else if (queueItem != null && e.PercentComplete == 0)
					{
						// At 0 percent an item is just starting, and only the tooltip changes.
						if (tool != null) tool.SharedProps.ToolTipText = "Optimizing \"{0}\"... (Click to Pause)".F(((CCxCaseRecord)queueItem.Record).GetBarcode());
					}
					else
					{
						if (queueItem != null && e.PercentComplete == 1)
						{
							try
							{
								COCObject theObject = new COCObject(queueItem.Record);
								COCObject theSimilarObject = null;
								// The filename is captured before ReloadFilename runs, because the
								// record's Filename is set back to this value after the CxL1
								// comparison.
								string fileName = ((CCxCaseRecord)queueItem.Record).GetFileName();
								
								if (tool != null) tool.SharedProps.ToolTipText = "Optimizing \"{0}\"... (Click to Pause)".F(((CCxCaseRecord)queueItem.Record).GetBarcode());

								if (queueItem.Record.ReloadFilename())
								{
										var filename = Path.GetFileNameWithoutExtension(queueItem.Record.Filename);
										var filenameCXL1 = Path.GetFileNameWithoutExtension(queueItem.Record.CxL1.Filename);

										// if our filename with no Extension is identical both CX's
										// and the filenames themselves are different, we know that we
										// need to get the CXL1 and update it with CXL2's filename
										if (filename == filenameCXL1 && queueItem.Record.Filename != queueItem.Record.CxL1.Filename)
										{
											// This applies only when the extensionless names match
											// and the full names differ, for example "A.pdf" and
											// "A.tif". The CxL1 object is built before its
											// Filename is overwritten, and then it is updated
											// alongside the record.
											theSimilarObject = new COCObject(queueItem.Record.CxL1);
											queueItem.Record.CxL1.Filename = queueItem.Record.Filename;
										}

									// Set the filename back to how it was
									queueItem.Record.Filename = fileName;

									// Update the thing
									if (m_caseDatabase.Update(theObject, null, null))
									{
										theObject.Reload = true;

										if (theSimilarObject != null && m_caseDatabase.Update(theSimilarObject, null, null))
										{
											theSimilarObject.Reload = true;
										}
										else
										{
											// If the CxL1 update fails, theSimilarObject is
											// cleared so the views are notified only about the
											// record.
											theSimilarObject = null;
										}

										// Cycle through all the app views, and fire OnUpdated for theObject in each
										if (!m_bTerminating)
										{
												// Indexes 0 through 11 are visited, so m_appViews
												// must hold at least 12 entries. Null slots are
												// skipped.
												for (int i = 0; i < 12; i++)
												{
													if (m_appViews[i] != null)
													{
														m_appViews[i].OnUpdated(theObject);

														if (theSimilarObject != null)
														{
															m_appViews[i].OnUpdated(theSimilarObject);
														}
													}
												}
										}
									}
								}
							}
							catch (Exception ex)
							{
								// Failures while refreshing a finished item are reported without
								// interrupting the handler.
								m_sysEventTrigger.FireError(this, "OnProcessingQueueProgress", ex.Message, false);
							}
						}
						else
						{
							// Anything that is not a running queue below 100 percent, or an item
							// at 0 or 1, hides the tool.
							if (tool != null) tool.SharedProps.Visible = false;
						}
					}
					}
					catch
					{
					}
				};

				// Invoke method
				try
				{
					if (this.IsDisposed) return;

					// The handler is skipped only when the form is terminating and the queue is
					// paused and not still pausing. In every other combination the progress update
					// runs.
					if (!m_bTerminating || !m_processingQueue.IsPaused || m_processingQueue.IsPausing)
					{
						if (this.InvokeRequired && !m_bTerminating)
						{
							this.BeginInvoke(targetMethod);
						}
						else
						{
							targetMethod();
						}
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Both parts are concatenated directly, so m_strAppDataFolder must end with a
			/// separator. If the version cannot be read, an empty spec is returned, and File.Exists
			/// rejects it.
			/// </summary>
			private string GetAppWorkspaceFileSpec()
			{
				string fileSpec = "";
				COCAppVersion objVersion = null;

				// Constructs a versioned file-spec for the app startup workspace
					// ...\AppData\OblaRo\oblaro_startup_###.dws

				try
				{
					//
					// Create a version object
					//
						objVersion = new COCAppVersion();

					//
					// Get the file spec
					//
						fileSpec = string.Format("{0}{1}_{2}.dws", m_strAppDataFolder, APP_STARTUP_WORKSPACE_FILENAME, objVersion.Build);
				}
				catch {}

				//
				// Return the file spec
				//
					return (fileSpec);
			}

			private void InitializeWorkspace()
			{
				string fileSpec = "";

				try
				{
					// Attempt to find the application startup workspace
					// ...\AppData\OblaRo\oblaro_startup_###.dws
						fileSpec = this.GetAppWorkspaceFileSpec();
						
						// The lookup falls back in this order: the versioned startup workspace,
						// then LastWorkspace, then the add-media workspace in the app folder, then
						// none.
						if (!System.IO.File.Exists(fileSpec))
						{
							// If its not there, attempt to find the last selected
							//  workspace file...
							fileSpec = m_appSettings.LastWorkspace;

							// LastWorkspace is cleared when it is empty or its file is missing, so
							// the stale path is not tried again.
							if ((fileSpec.Length == 0) || (!System.IO.File.Exists(fileSpec)))
							{
								//  If its not there, attempt to find the add media
								//  workspace file...
								fileSpec = m_strAppFolder + APP_ADD_MEDIA_WORKSPACE_FILENAME;
								m_appSettings.LastWorkspace = "";

								// If its not there, we will use the default workspace
								if (!System.IO.File.Exists(fileSpec))
								{
									fileSpec = "";
								}
							}
						}

						if (fileSpec.Length > 0)
						{
							// Attempt to load the selected workspace file...
							LoadWorkspace(fileSpec);
						}
						
						if (m_appSettings.AppStyleLibrary.Length > 0)
						{
							// A value containing a backslash is taken as a full path. Anything
							// else is resolved against the app folder, which must end with a
							// separator.
							if (m_appSettings.AppStyleLibrary.Contains(@"\"))
							{
								fileSpec = m_appSettings.AppStyleLibrary;
							}
							else
							{
								fileSpec = m_strAppFolder + m_appSettings.AppStyleLibrary;
							}
							
							LoadAppStyleLibrary(fileSpec);
						}
				}
				catch (Exception ex)
				{
					m_sysEventTrigger.FireError(this, "InitializeWorkspace", m_errFormatter.Message(EF_INITIALIZE_WORKSPACE_EX), ex);
				}
			}

			private void InitializeToolbarManager()
			{
				ButtonTool toolbtn = null;
				UltraToolbar toolBar = null;
				COCSourceFiles custWorkspaceFiles = new COCSourceFiles();
				// Custom workspace ids are assigned in the order the files are found, starting at
				// 1.
				int i = 1;
				COCWorkspace wksp = null;
				PopupMenuTool custWorkspaceMenu = null;

				try
				{
					// Set recently used files menu
						this.SetRecentlyUsed();

					// Attempt to get the workspace bar
						if ((toolBar = this.GetUltraToolbar(COCAppForm.APP_ULTRA_KEY_WORKSPACE_BAR)) != null)
						{
							// Fill custom workspaces
								custWorkspaceFiles.Fill(m_strAppDataFolder, "*.uws", true);
				
								foreach (COCSourceFile custWorkspaceFile in custWorkspaceFiles)
								{
									m_appCustomWorkspaces.Add(new COCWorkspace(i, custWorkspaceFile.Name));
										
									i++;
								}

							// Iterate through our collection of workspaces
							// and create a button for each. Keys *_MUST_BE_UNIQUE_*, so
							// prepend a reserved prefix that doesn't exist anywhere
							// else.

								if (m_appWorkspaces != null && m_appWorkspaces.Count > 0)
								{
									// Custom ids start at 1 and can coincide with built-in ids.
									// The "#WB#" and "#CW#" prefixes keep the two sets of keys
									// apart.
									foreach (COCWorkspace workspace in m_appWorkspaces)
									{
										// Set button key
											workspace.ButtonKey = "#WB#{0}".F(workspace.Id);
										
										// Create tool
											toolbtn = new ButtonTool(workspace.ButtonKey);
											toolbtn.SharedProps.DisplayStyle = ToolDisplayStyle.ImageAndText;
											toolbtn.SharedProps.Caption = workspace.Label;
											toolbtn.SharedProps.ToolTipText = workspace.ToolTip;
											m_appToolbarManager.Tools.Add(toolbtn);

										// Add tool to workspace bar
											toolBar.Tools.AddTool(workspace.ButtonKey);

										// NOTE: Workspace folder may contain a built-in workspace (i.e. one on the workspace bar); remove it from the folder collection
											wksp = m_appCustomWorkspaces.FindFile(workspace.Filename);
											
											if (wksp != null)
											{
												m_appCustomWorkspaces.Remove(wksp);
											}
									}
								}

							// If we have a custom workspace menu, add it
								if ((custWorkspaceMenu = (PopupMenuTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_CUSTOM_WORKSPACE_MENU)) != null)
								{
									foreach (COCWorkspace workspace in m_appCustomWorkspaces)
									{
										// Set button key
											workspace.ButtonKey = "#CW#{0}".F(workspace.Id);
										
										// Create tool
											toolbtn = new ButtonTool(workspace.ButtonKey);
											toolbtn.SharedProps.DisplayStyle = ToolDisplayStyle.ImageAndText;
											toolbtn.SharedProps.Caption = workspace.Label;
											toolbtn.SharedProps.ToolTipText = workspace.ToolTip;
											m_appToolbarManager.Tools.Add(toolbtn);

										// Add tool to custom workspace menu
											custWorkspaceMenu.Tools.AddTool(workspace.ButtonKey);
									}

									// Add "Find Custom Workspaces..." and "Save Current Workspace..."
									custWorkspaceMenu.Tools.AddTool(COCAppForm.APP_ULTRA_KEY_FIND_WORKSPACE_TOOL);
									// IsFirstInGroup starts a new group at the Find tool, which
									// separates the fixed entries from the custom workspace list.
									custWorkspaceMenu.Tools[COCAppForm.APP_ULTRA_KEY_FIND_WORKSPACE_TOOL].InstanceProps.IsFirstInGroup = true;
									custWorkspaceMenu.Tools.AddTool(COCAppForm.APP_ULTRA_KEY_SAVE_WORKSPACE_TOOL);
									
									// Add to workspace bar
										toolBar.Tools.AddTool(COCAppForm.APP_ULTRA_KEY_CUSTOM_WORKSPACE_MENU);
								}
							
							// Add spring spacer between left and right
								if ((LabelTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_SPRING_SPACER) != null)
								{
									// The spring spacer goes before Go Live, which pushes the
									// tools after it to the far side of the bar.
									toolBar.Tools.AddTool(COCAppForm.APP_ULTRA_KEY_SPRING_SPACER);
								}
							
							// Add go live (last stacked tool on left hand side)
								if ((toolbtn = (ButtonTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_GO_LIVE_TOOL)) != null)
								{
									toolBar.Tools.AddTool(COCAppForm.APP_ULTRA_KEY_GO_LIVE_TOOL);
									// Go Live opens its own group, which separates it from the
									// workspace buttons.
									toolBar.Tools[COCAppForm.APP_ULTRA_KEY_GO_LIVE_TOOL].InstanceProps.IsFirstInGroup = true;
								}

							// Add fixed spacer for rundown buttons
								if ((LabelTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_FIXED_SPACER) != null)
								{
									toolBar.Tools.AddTool(COCAppForm.APP_ULTRA_KEY_FIXED_SPACER);
								}
						}

					//
					// Initialize main menu
					//
						this.SetMainMenuEnabled(false);
				}
				catch (Exception ex)
				{
					m_sysEventTrigger.FireError(this, "InitializeToolbarManager", m_errFormatter.Message(2), ex);
				}
			}

			private void InitializeVersions()
			{
				COCBaseVersion versBase;
				COCAppVersion versApp;

				try
				{
					// Make sure versions exists -- Version view may not have been created yet when processing other sys events
					if (m_wndVersions == null) return;
					if (m_wndVersions.IsDisposed) return;
					if (m_aVersions == null) return;

					//
					// NOTE: Sequence determines order of version strings
					//
					var assemblies = new string[] { "oblaro", "oc_base_ctrls", "oc_base_views", "oc_boxes", "oc_cslib", 
                                                    "oc_ctrls", "oc_dbase", "oc_ocx", "oc_reports", "oc_studio", "oc_views", 
                                                    "oc_win32", "OblaRo.Core", "OblaRo.Media.Encoding", "OblaRo.Media.Imaging", 
                                                    "OblaRo.Processing", "OblaRo.UI" };

					//
					// Build collection of DLL versions
					//
					foreach (var assemblyName in assemblies)
					{
						versBase = new COCBaseVersion();
						// If an assembly cannot be loaded, Assembly.Load throws. The catch then
						// skips every remaining entry, and the version view is left unfilled.
						versBase.SetOCLocation(Assembly.Load(assemblyName).Location);
						m_aVersions.Add(versBase);
					}

					//
					// Add update installer version (if it exists)
					//
						versApp = this.GetUpdateInstallerVersion();

						if (versApp != null)
						{
							m_aVersions.Add(versApp);
						}

						// Blank entries take their own rows at these points in the list order.
						m_aVersions.Add(new COCBaseVersion()); // BLANK

					//
					// Add ActiveX versions (if they exist)
					//
						m_ocxPreferences.EnumAxVersions(m_strAppFolder);

						m_aVersions.Add(new COCBaseVersion());

					// Database
						m_verDatabase = new COCBaseVersion();
						// The database entry stays reachable through m_verDatabase after it has
						// been listed, for SetDatabaseVersion.
						m_aVersions.Add(m_verDatabase);
					
					//
					// Update version view
					//
						foreach (COCBaseVersion objVer in m_aVersions)
						{
							// The view lists entries in the order they were added to m_aVersions,
							// including the blank ones.
							m_wndVersions.Add(objVer);
						}
						
						this.SetDatabaseVersion();
				}
				catch (Exception ex)
				{
					m_sysEventTrigger.FireError(this, "InitializeVersions", m_errFormatter.Message(1), ex);
				}
			}

			private bool FillWorkspaceFiles()
			{
				PopupMenuTool menu = null;
				int i = 0;
				COCAppForm.EAppCommands cmd = EAppCommands.Invalid;
				
				try
				{
					// Fill if not already filled
						while (m_workspaceFiles.Count == 0)
						{
							// The loop body runs at most once because of the break at its end.
							// Files are read only while the collection is empty, so later calls
							// reuse the list already loaded.
							m_workspaceFiles.Fill(m_strAppFolder, "*.uws", true);

							// Get menu tool item for workspace files
							if ((menu = (PopupMenuTool)this.GetUltraTool(COCAppForm.EAppCommands.WorkspaceMenu)) != null)
							{
								// Sort in ascending order
								m_workspaceFiles.Sort(false);
								
								// Enumerate tool items in menu tool item
								foreach (ToolBase tool in menu.Tools)
								{
									// Do we have a valid command for this item?
									if ((cmd = this.GetCommand((string)tool.Key)) != EAppCommands.Invalid)
									{
										// Determine index
										i = (int)cmd - 47;
										
										if (i >= 0 && i < 16)
										{
											// Show menu item if file is in collection
											if (i < m_workspaceFiles.Count)
											{
												// The collection is sorted first, so menu slot i
												// shows the i-th file in ascending order.
												tool.SharedProps.Caption = System.IO.Path.GetFileNameWithoutExtension(m_workspaceFiles[i].FullPath);
												tool.SharedProps.Visible = tool.SharedProps.Enabled = true;
											}
											else
											{
												tool.SharedProps.Visible = tool.SharedProps.Enabled = false;
											}
										}
									}
								}
							}

							// Done
								break;
						}
				}
				catch (Exception ex)
				{
					m_sysEventTrigger.FireError(this, "FillWorkspaceFiles", m_errFormatter.Message(EF_FILL_WORKSPACE_FILES_EX), ex);
				}
				
				// True means at least one workspace file is available for the menu.
				return (m_workspaceFiles != null) && (m_workspaceFiles.Count > 0);
			}

			private bool LoadWorkspace(string strFileSpec)
			{
				CUltraWorkspace workspace = null;
				bool bSuccess = false;

				// Always return false if file does not exist
					if (!System.IO.File.Exists(strFileSpec))
					{
						// A missing file returns before the try, so OnWorkspaceLoaded is not
						// raised in that case.
						return false;
					}
					
				//
				// Load workspace
				//
					try
					{
						// Notify views that workspace is about to be loaded (e.g. to close windows prior to loading)
							foreach (COCBaseView view in m_appViews)
							{
								// Each view is guarded separately, so a throwing view or a null
								// slot does not stop the others or the load.
								try
								{
									view.OnBeforeLoadWorkspace();
								}
								catch
								{
								}
							}

						//
						// Create a workspace object so we can load the file
						// The object is destroyed after loaded.
						//
							workspace = new CUltraWorkspace(m_appDockManager);
							// Errors raised by the workspace loader are routed through the form's
							// event trigger.
							m_sysEventTrigger.Attach(workspace.SysEventTrigger);
						
						//
						// Load the workspace...
						//
							if (bSuccess = workspace.Load(this, strFileSpec))
							{
								// Special case -- Add Media workspace (note that the exact case may be different depending on where you got it from)
								// Workspace always loads to case folder; override the expanded folder and/or selected folder in file explorer
								if ((System.IO.Path.GetFileName(strFileSpec).ToLower() == COCAppForm.APP_ADD_MEDIA_WORKSPACE_FILENAME.ToLower()) && (m_caseDatabase != null) && (m_caseDatabase.Folder.Length > 0))
								{
									m_wndFileExplorer.SelectFolder(m_caseDatabase.Folder);
								}
							}
					}
					catch (Exception ex)
					{
						m_sysEventTrigger.FireError(this, "LoadWorkspace", m_errFormatter.Message(EF_LOAD_WORKSPACE_EX, strFileSpec), ex);
					}
					finally
					{
						// Release temporary workspace object
						
						workspace = null;

						// This is raised from finally, so views are told about a load that failed
						// or threw as well as one that succeeded.
						OnWorkspaceLoaded();
					}

				//
				// Return success
				//
					return bSuccess;
			}
		
			private bool LoadAppStyleLibrary(string strFileSpec)
			{
				ApplicationStyleLibrary appLibrary = null;
				StyleSetSettings styleSet = null;
				StyleSettings sTreeControl = null;
				StateSettings sTCEditable = null;
				bool bSuccess = false;

				//
				// Attempt to load application style library
				//
					try
					{
						if (System.IO.File.Exists(strFileSpec))
						{
							// Load file
								StyleManager.Load(strFileSpec);
								// Success is set once the file has loaded. Failures while reading
								// the role style are reported, but true is still returned.
								bSuccess = true;

							// Create new application style runtime object
								appLibrary = new ApplicationStyleLibrary();

							//
							// Refresh from style manager
							//
								appLibrary.LoadFromStyleManager();
							
							//
							// Attempt to get the default style set
							//
								if (appLibrary.StyleSets.Count > 0)
								{
									if (appLibrary.DefaultStyleSet != null)
									{
										styleSet = appLibrary.StyleSets[appLibrary.DefaultStyleSet];
									}
								}

							//
							// Attempt to get role style
							//
								if (styleSet != null)
								{
									if ((sTreeControl = styleSet.RoleStyles.GetStyle("TreeControlArea", true)).States.Exists(RoleState.Active))
									{
										sTCEditable = sTreeControl.States[RoleState.Active];
									}
								}
							
							// Update the views with the background and foreground colors
							//
								for (int i = 0; i < 12; i++)
								{
									// Views receive colors only when the default style set has an
									// Active state for TreeControlArea.
									if (m_appViews[i] != null && sTCEditable != null)
									{
										m_appViews[i].OnAppStyleLibraryChanged(sTCEditable.Appearance.BackColor, sTCEditable.Appearance.ForeColor);
									}
								}
						}
					}
					catch (Exception ex)
					{
						m_sysEventTrigger.FireError(this, "LoadAppStyleLibrary", m_errFormatter.Message(0, strFileSpec), ex);
					}
				
				//
				// Return success
				//
					return bSuccess;
			}

		#region Tool Enable/Disable Methods

			private void SetMainMenuEnabled(bool bEnabled)
			{
				PopupMenuTool menu = null;
				UltraToolbar toolBar = null;

				try
				{
					// Set menus
						if ((menu = (PopupMenuTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_FILE_MENU)) != null)
						{
							menu.SharedProps.Enabled = bEnabled;
						}
						
						if ((menu = (PopupMenuTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_EDIT_MENU)) != null)
						{
							menu.SharedProps.Enabled = bEnabled;
						}
						
						if ((menu = (PopupMenuTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_VIEW_MENU)) != null)
						{
							menu.SharedProps.Enabled = bEnabled;
						}
						
						if ((menu = (PopupMenuTool)this.GetUltraTool(COCAppForm.APP_ULTRA_KEY_HELP_MENU)) != null)
						{
							menu.SharedProps.Enabled = bEnabled;
						}

					// Set workspace toolbar
						if ((toolBar = this.GetUltraToolbar(COCAppForm.APP_ULTRA_KEY_WORKSPACE_BAR)) != null)
						{
							foreach (ToolBase tool in toolBar.Tools)
							{
								// Every tool on the workspace bar is switched, including the
								// spacers and Go Live.
								tool.SharedProps.Enabled = bEnabled;
							}
						}
				}
				catch (Exception ex)
				{
					m_sysEventTrigger.FireDiagnostic(this, "SetMainMenuEnabled", ex);
				}
			}

		#endregion Tool Enable/Disable Methods

		#endregion Private Methods

			private void OnCmdAcceptDrop(Object O, COCCommandArgs Args)
			{
				// The drop target is stored here for later use by drop handling.
				m_eDropAppViewId = (EOCAppViews)Args.AppViewId;
				m_iDropChildViewId = Args.ChildViewId;
			}
		}
	}
