/*
 * Handles the main form's commands, both those raised by the app views (drag start, update,
 * barcode renumbering, presentation and notebook additions, PDF page optimization, media bar
 * sizing, help) and those chosen from the application menus. Handlers that change data go through
 * m_caseDatabase, report back by setting Successful on the COCCommandArgs, and pass the changed
 * results to Notify. View-wide events are sent to each non-null slot of m_appViews, looping up to
 * EF_LOAD_WORKSPACE_EX. OnAppCommand maps each EAppCommands value to its handler. The
 * workspace-file and preferences dialogs switch the keyboard hook off while open and switch it
 * back on in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;

using RENLAREL.OblaRo.UI.Constants;

using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.CSLib.Win32;
using RENLAREL.OblaRo.CSLib.Media;

using RENLAREL.OblaRo.DLLs.Win32;
using RENLAREL.OblaRo.CSLib.Xml;

using RENLAREL.OblaRo.Core.Interfaces;
using RENLAREL.OblaRo.Boxes;

using OblaRo.UI;
using OblaRo.UI.Forms;

using OblaRo.Core.Extensions;
using OblaRo.Processing;

using RENLAREL.OblaRo.Admin;
using RENLAREL.OblaRo.Base.Views;

using RENLAREL.OblaRo.Controls.Media;
using RENLAREL.OblaRo.Database;

using OblaRo.Core;
using OblaRo.Core.Utility;
using RENLAREL.OblaRo.Database.Interfaces;
using RENLAREL.OblaRo.Views;
using RENLAREL.OblaRo.Views.Windows;

using Infragistics.Win;
using Infragistics.Win.AppStyling;
using Infragistics.Win.UltraWinDock;
using Infragistics.Win.UltraWinToolbars;
using RENLAREL.OblaRo.Views.FileExplorer;

using Microsoft.Win32;

namespace RENLAREL.OblaRo.App
{
    public partial class COCAppForm : Form
    {
        #region -- main form --

        #region -- appview event handlers --

        /// <summary>
        /// A drag from the transcripts view sends the drop target to the media bar with child view
        /// -1 and tells every view to start a register drag for the source type, which is
        /// eAudioVideo when no eSourceType parameter is given. A drag from any other view passes
        /// its single dragged object to the views. Zero or several dragged objects reach no view.
        /// </summary>
        private void OnCmdStartDrag(object O, COCCommandArgs Args)
        {
            COCCommandParameter oParam = null;
            EOCSourceTypes eType = EOCSourceTypes.eAudioVideo;

            // Only this branch changes m_eDropAppViewId and m_iDropChildViewId, so drags from
            // other views keep whatever drop target was set before.
            if (Args.AppViewId == (int)EOCAppViews.eTranscripts)
            {
                m_eDropAppViewId = EOCAppViews.eMediaBar;
                m_iDropChildViewId = -1;
                if ((oParam = Args.GetParameter(EOCCommandParameters.eSourceType)) != null)
                {
                    eType = (EOCSourceTypes)oParam.AsInteger();
                }
            }
            for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
            {
                if (m_appViews[i] != null)
                {
                    // An exception from one view is ignored, so the remaining views still receive
                    // the drag notification.
                    try
                    {
                        if (Args.AppViewId == (int)EOCAppViews.eTranscripts)
                        {
                            m_appViews[i].OnStartRegisterDrag(eType);
                        }
                        else if (Args.Objects != null && Args.Objects.Count == 1)
                        {
                            m_appViews[i].OnStartDragRecords(Args.Objects[0]);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// RenumberBarcodes fills the Updated collection of a fresh results object. Successful is
        /// set once that call returns without throwing, and Notify runs only when at least one
        /// record was updated. An exception leaves Successful unchanged. The wait cursor is reset
        /// in finally even when the call throws.
        /// </summary>
        private void OnCmdRenumberBarcodes(object O, COCCommandArgs Args)
        {
            COCDbaseResults oResults = null;

            try
            {
                if (Args != null && m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
                {
                    Cursor.Current = Cursors.WaitCursor;
                    oResults = new COCDbaseResults();
                    m_caseDatabase.RenumberBarcodes(Args.Objects, oResults.Updated);
                    Args.Successful = true;

                    if (oResults.Updated != null && oResults.Updated.Count > 0)
                    {
                        Notify(oResults);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Only the first object in Args is written to the database, using Args.Parameters. That
        /// object is marked changed whether or not the update succeeded. Notify runs only on
        /// success, so views see only completed changes. OnCmdAddToActivePresentation also uses
        /// this path to save a presentation.
        /// </summary>
        private void OnCmdUpdate(object O, COCCommandArgs Args)
        {
            COCDbaseResults oResults = new COCDbaseResults();

            if (Args != null && m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                Args.Successful = m_caseDatabase.Update(Args.Objects[0], Args.Parameters, oResults);
                Args.Objects[0].State = EOCObjectStates.eObjectChanged;

                if (Args.Successful)
                {
                    Notify(oResults);
                }
            }
        }

        /// <summary>
        /// Opens the Infragistics runtime styling editor on this form. Any failure is shown as a
        /// message box with the full exception text.
        /// </summary>
        private void OnCmdOpenStylist()
        {
            try
            {
                m_ctrlAppStylist.ShowRuntimeApplicationStylingEditor(this, "OblaRo Style Editor");
            }
            catch (Exception e)
            {
                MessageBox.Show(MsgBoxWnd, e.ToString());
            }
        }

        /// <summary>
        /// The only work done here is to mark the first object changed and report success. Empty or
        /// null object lists leave Successful untouched.
        /// </summary>
        private void OnCmdAddToLiveNotebook(object O, COCCommandArgs Args)
        {
            if (Args.Objects != null && Args.Objects.Count > 0)
            {
                Args.Objects[0].State = EOCObjectStates.eObjectChanged;
                Args.Successful = true;
            }
        }

        /// <summary>
        /// Every dragged object is appended to the media bar's active presentation, and the
        /// presentation is then saved through OnCmdUpdate, so success mirrors that database update.
        /// When there is no active presentation nothing is added, yet Successful stays true. In
        /// both cases the first object is marked changed.
        /// </summary>
        private void OnCmdAddToActivePresentation(object O, COCCommandArgs Args)
        {
            COCObject oPresentation = null;
            COCCommandArgs oNewArgs = null;
            bool bSuccessful = true;

            if (Args.Objects != null && Args.Objects.Count > 0)
            {
                oPresentation = m_wndMediaBar.GetActivePresentation();
                if (oPresentation != null)
                {
                    foreach (COCObject oObject in Args.Objects)
                    {
                        oPresentation.SourceObjects.Add(oObject);
                    }

                    // The save goes through OnCmdUpdate so the database write and the Notify call
                    // happen the same way as for an update issued by a view.
                    oNewArgs = new COCCommandArgs(EOCCommands.eUpdate, EF_INITIALIZE_WORKSPACE_EX, oPresentation, null);
                    OnCmdUpdate(this, oNewArgs);
                    bSuccessful = oNewArgs.Successful;
                }
                Args.Objects[0].State = EOCObjectStates.eObjectChanged;
                Args.Successful = bSuccessful;
            }
        }

        // for PDFs only - optimize page cache now by temporarily elevating priority for the pdf over background pdf pages that were requested to be background-optimized
        private void OnCmdOptimizePageNow(object O, COCCommandArgs Args)
        {
            if (Args.Objects != null && Args.Objects.Count > 0)
            {
                var pdfs = new List<CCxL2Record>();      // the collection of CxL2Records that are pdfs (even if they are within an L1 record)
                // An object with its own L2 record adds that record. An object without one adds
                // every L2 record of its L1 record, so selecting an L1 record queues all of its
                // children. Only the PDFs among them are enqueued below.
                foreach (COCObject cObject in Args.Objects)
                {
                    if (cObject.IL2Record != null)
                    {
                        pdfs.Add(cObject.IL2Record as CCxL2Record);
                    }
                    else
                    {
                        var cL1Record = cObject.IL1Record as CCxL1Record;
                        foreach (CCxL2Record cL2Record in cL1Record.CxL2Records)
                        {
                            pdfs.Add(cL2Record);
                        }
                    }
                }
                // now that we have the pdf cxl2 records, enqueue them in memory and as an element with a high priority
                m_processingQueue.EnqueueRange(pdfs.Where(p => (p.IsPDF)), true);
            }
        }

        /// <summary>
        /// Resizes the pane that hosts the media bar to the width given in the eWidth parameter and
        /// keeps its current height. For example, eWidth 320 on a docked pane whose container is
        /// 250 by 600 makes the container 320 by 600. With no eWidth parameter the width becomes 0.
        /// The eBool value only appears in the error message. Nothing happens while
        /// m_bIgnoreDesktopVisible is set.
        /// </summary>
        private void OnCmdSetMediaDesktopVisible(COCCommandArgs Args)
        {
            COCCommandParameter oParam = null;

            DockablePaneBase wndDockPane = null;

            bool bCreateAppDataFolder = false;
            int iCopyToAppDataValue = 0;

            int iWidth = 0;

            try
            {
                // force ignore - at startup
                if (m_bIgnoreDesktopVisible)
                {
                    return;
                }

                if (Args != null && Args.Parameters != null)
                {
                    if ((oParam = Args.Parameters.Find(EOCCommandParameters.eBool)) != null)
                    {
                        bCreateAppDataFolder = oParam.AsBoolean();
                    }
                    if ((oParam = Args.Parameters.Find(EOCCommandParameters.eWidth)) != null)
                    {
                        iCopyToAppDataValue = oParam.AsInteger();
                    }
                }

                // PaneFromControl returns null when the media bar is not hosted by the dock
                // manager, and then no size changes.
                DockableControlPane wndDockableControlPane = m_appDockManager.PaneFromControl(m_wndMediaBar);
                wndDockPane = wndDockableControlPane;

                if (wndDockableControlPane != null)
                {
                    // A docked pane resizes its docked parent group. Any other state resizes the
                    // floating window that holds the pane.
                    if (wndDockPane.DockedState == DockedState.Docked)
                    {
                        if (wndDockPane.ParentDocked != null)
                        {
                            iWidth = iCopyToAppDataValue;
                            wndDockPane.ParentDocked.Size = new Size(iWidth, wndDockPane.ParentDocked.Size.Height);
                        }
                    }
                    else
                    {
                        if (wndDockPane.ParentFloating != null)
                        {
                            iWidth = iCopyToAppDataValue;
                            wndDockPane.ParentFloating.Size = new Size(iWidth, wndDockPane.ParentFloating.Size.Height);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_sysEventTrigger.FireError(this, "OnCmdSetMediaDesktopVisible", m_errFormatter.Message(EF_ON_CMD_MEDIABAR_DESKTOP_VISIBLE_EX, bCreateAppDataFolder), e);
            }
        }

        /// <summary>
        /// Successful is set before the parameters are checked, so the command counts as handled
        /// even when no dialog opens. The About box is shown only when an eFilespec parameter is
        /// present.
        /// </summary>
        private void OnCmdHelp(object O, COCCommandArgs Args)
        {
            if (Args == null)
            {
                return;
            }
            Args.Successful = true;

            if (Args.Parameters != null && Args.Parameters.Count > 0 &&
                Args.Parameters.Find(EOCCommandParameters.eFilespec) != null)
            {
                OnAppAboutBox();
            }
        }
        #endregion

        #region -- application event handlers --

        /// <summary>
        /// AddLiveTreatments fills Added. Each added object is sent to every view together with its
        /// sub-objects. The reported count adds up the sub-objects, not the top-level objects: two
        /// added objects holding 3 and 4 sub-objects report 7 treatments. When nothing is added, a
        /// message says so.
        /// </summary>
        private void OnAppImportLiveTreatments()
        {
            var oResults = new COCDbaseResults();
            long iCount = 0;

            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                m_caseDatabase.AddLiveTreatments(oResults);
                if (oResults.Added.Count > 0)
                {
                    // tell the views
                    foreach (COCObject oObject in oResults.Added)
                    {
                        iCount += oObject.SubObjects.Count;
                        for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
                        {
                            if (m_appViews[i] != null)
                            {
                                m_appViews[i].OnAdded(oObject, oObject.SubObjects);
                            }
                        }
                    }
                    MessageBox.Show(MsgBoxWnd, string.Format("{0}{1}", iCount.ToString(), " treatments imported from OblaRo Live."), "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(MsgBoxWnd, "There were no OblaRo Live treatments added to the database", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// The import handlers fire their import command only while a case is open with its L1
        /// records loaded. Otherwise they do nothing and show no message.
        /// </summary>
        private void OnAppImportPresentations(EAppCommands eCommand)
        {
            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                FireImportCmd(eCommand);
            }
        }

        private void OnAppImportNotebooks(EAppCommands eCommand)
        {
            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                FireImportCmd(eCommand);
            }
        }

        /// <summary>
        /// Names import always fires the ASCII names command, whatever menu item led here.
        /// </summary>
        private void OnAppImportNames()
        {
            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                FireImportCmd(EAppCommands.ImportAsciiNames);
            }
        }

        private void OnAppImportBates()
        {
            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                FireImportCmd(EAppCommands.ImportAsciiBates);
            }
        }

        /// <summary>
        /// Exports the exhibit list only when a case with loaded L1 records is open.
        /// </summary>
        private void OnAppExportExhibitList()
        {
            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                m_caseDatabase.Export(EOCExportFormats.eExhibitList);
            }
        }

        /// <summary>
        /// The license service is handed to the About box before it is shown.
        /// </summary>
        private void OnAppAboutBox()
        {
            COCAboutBox OAboutBox = new COCAboutBox();

            OAboutBox.LicenseService = m_appLicenseService;
            OAboutBox.ShowDialog();
        }

        /// <summary>
        /// Go Live, Copy and Paste reuse the keyboard accelerator handler, with the hook as sender,
        /// so the menu item and the keystroke take the same path. The Abort result is discarded.
        /// </summary>
        private void OnAppGoLive()
        {
            bool Abort = false;

            OnOCAccelerator(m_keyboardHook, EOCAccelerators.eShiftF10, ref Abort);
        }

        private void OnAppCopy()
        {
            bool Abort = false;

            OnOCAccelerator(m_keyboardHook, EOCAccelerators.eCtrlC, ref Abort);
        }

        private void OnAppPaste()
        {
            bool Abort = false;

            OnOCAccelerator(m_keyboardHook, EOCAccelerators.eCtrlV, ref Abort);
        }

        /// <summary>
        /// Uses the configured ContactUrl when it is non-empty, otherwise the built-in fallback.
        /// Process.Start hands the URI to the shell, and any failure is shown with the URI in the
        /// message.
        /// </summary>
        private void OnAppContactOblaRo()
        {
            string strURI = "";

            if (m_appSettings != null && m_appSettings.ContactUrl.Length > 0)
            {
                strURI = m_appSettings.ContactUrl;
            }
            else
            {
                strURI = "mailto:helpdesk@vendor.example";
            }
            try
            {
                System.Diagnostics.Process.Start(strURI);
            }
            catch
            {
                MessageBox.Show(MsgBoxWnd, string.Format("{0}{1}", "Unable to contact OblaRo support at ", strURI), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// The help center address is fixed. A shell failure is reported in a message box instead
        /// of being thrown.
        /// </summary>
        private void OnAppHelpCenter()
        {
            string strURI = "https://support.vendor.example/";

            try
            {
                System.Diagnostics.Process.Start(strURI);
            }
            catch
            {
                MessageBox.Show(MsgBoxWnd, string.Format("{0}{1}", "Unable to open support at ", strURI), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Called off the UI thread, this marshals itself onto the UI thread with a blocking Invoke
        /// and returns false to its caller, whatever the marshalled call did. On the UI thread it
        /// goes on only when updates are available. It shows the download dialog, and when
        /// something was downloaded and SaveInstallerUpdates succeeds, it closes the main form and
        /// returns true. In every other case it returns false.
        /// </summary>
        private bool OnAppInstallUpdates()
        {
            CFDownloadUpdates OForm = null;

            bool bReturn = false;

            if (this.InvokeRequired)
            {
                MethodInvoker OInvoker = null;
                if (OInvoker == null)
                {
                    OInvoker = delegate
                    {
                        this.OnAppInstallUpdates();
                    };
                }
                this.Invoke(OInvoker);
                return false;
            }

            try
            {
                if (m_appUpdatesManager != null && m_appUpdatesManager.AvailableUpdates != null && m_appUpdatesManager.AvailableUpdates.Count > 0)
                {
                    // A missing installer file is reported with its full path, and no download
                    // dialog is shown.
                    if (File.Exists(m_strUpdatesInstallerFileSpec))
                    {
                        OForm = new CFDownloadUpdates();
                        OForm.AppSettings = m_appSettings;
                        OForm.AppUpdatesManager = m_appUpdatesManager;
                        OForm.ShowDialog(this.MsgBoxWnd);
                        if (m_appUpdatesManager.DownloadedUpdates != null && m_appUpdatesManager.DownloadedUpdates.Count > 0)
                        {
                            if (m_appUpdatesManager.SaveInstallerUpdates())
                            {
                                bReturn = true;
                                // The form closes only after the installer updates have been
                                // saved.
                                this.Close();
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(this.MsgBoxWnd, string.Format("Unable to locate the updates installer:\n\n{0}", m_strUpdatesInstallerFileSpec), "Error");
                    }
                }
            }
            catch (Exception oInnerException)
            {
                m_sysEventTrigger.FireError(
                    this,
                    "OnAppInstallUpdates",
                    m_errFormatter.Message(EF_ON_APP_INSTALL_UPDATES_EX),
                    oInnerException);
            }
            return bReturn;
        }

        /// <summary>
        /// After the user confirms, the license is released and the form closes. An error text
        /// returned by ReleaseLicense is shown, but the close still goes ahead. Choosing No, or
        /// having no license service, leaves the application running.
        /// </summary>
        private void OnAppReleaseLicense()
        {
            string message = "";
            string strError = "";

            try
            {
                if (m_appLicenseService != null)
                {
                    message = "If you release the license the application will close and you will have to reactivate the next time you start OblaRo.\n\nDo you want to continue?";

                    if (MessageBox.Show(MsgBoxWnd, message, "Release?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // attempt to release the license
                        strError = string.Empty;
                        m_appLicenseService.ReleaseLicense(false, out strError);
                        if (!string.IsNullOrEmpty(strError))
                        {
                            MessageBox.Show(MsgBoxWnd, strError, "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }
                        // shutdown OblaRo, license is no longer valid
                        MethodInvoker OInvoker = null;
                        if (OInvoker == null)
                        {
                            OInvoker = delegate
                            {
                                this.Close();
                            };
                        }
                        // Invoke runs Close on the form's thread and, when already on that thread,
                        // runs it straight away.
                        this.Invoke(OInvoker);
                    }
                }
            }
            catch (Exception oInnerException)
            {
                m_sysEventTrigger.FireError(
                    this,
                    "OnAppReleaseLicense",
                    m_errFormatter.Message(EF_ON_APP_INSTALL_UPDATES_EX),
                    oInnerException);
            }
        }

        /// <summary>
        /// Builds the help file path from m_strAppFolder, adding a backslash when it lacks one. For
        /// example, a folder ending without a backslash gets one before the file name is appended.
        /// An empty app folder leaves just the file name, which File.Exists resolves against the
        /// current directory. The viewer's event trigger is attached so its errors reach the
        /// application's error handling. Any exception, or a missing file, ends in the same error
        /// message.
        /// </summary>
        private void OnAppHelpLiveKeyboard()
        {
            CFHTMLViewer OHTMLViewer = null;
            string strFilespec = "";

            bool bReturn = false;

            try
            {
                // try to show the keyboard docs
                if (m_strAppFolder.Length > 0)
                {
                    strFilespec = m_strAppFolder;
                }
                if (strFilespec.Length > 0 && !strFilespec.EndsWith("\\"))
                {
                    strFilespec += @"\";
                }
                strFilespec += OBLARO_LIVE_KEYBOARD_HELP_FILENAME;

                if (File.Exists(strFilespec))
                {
                    OHTMLViewer = new CFHTMLViewer();
                    m_sysEventTrigger.Attach(OHTMLViewer.SysEventTrigger);
                    OHTMLViewer.Title = "OblaRo Live Keyboard Help";
                    OHTMLViewer.FileSpec = strFilespec;
                    OHTMLViewer.ShowDialog();
                    bReturn = true;
                }
            }
            catch
            {
            }
            if (!bReturn)
            {
                MessageBox.Show(MsgBoxWnd, string.Format("Unable to open {0} to display OblaRo Live keyboard help.", strFilespec), "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Each EAppCommands value maps to one handler here. The menu container commands
        /// (ExportMenu, ImportMenu, WorkspaceMenu) and any unlisted value do nothing.
        /// </summary>
        private void OnAppCommand(EAppCommands eCommand)
        {
            switch (eCommand)
            {
                case EAppCommands.Exit:
                    OnAppExit();
                    break;
                case EAppCommands.NewCase:
                    OnAppOpenCase("", true, false, false);
                    break;
                case EAppCommands.OpenCase:
                    OnAppOpenCase("", false, false, false);
                    break;
                case EAppCommands.Recent1:
                case EAppCommands.Recent2:
                case EAppCommands.Recent3:
                case EAppCommands.Recent4:
                case EAppCommands.Recent5:
                    // All five recent-case commands share one handler, which receives the command
                    // to tell them apart.
                    OnAppOpenRecent(eCommand);
                    break;
                case EAppCommands.ExportMenu:
                case EAppCommands.ImportMenu:
                case EAppCommands.WorkspaceMenu:
                    break;
                case EAppCommands.Print:
                    OnAppPrint();
                    break;
                case EAppCommands.SetPreferences:
                    OnAppSetPreferences();
                    break;
                case EAppCommands.ReloadDatabase:
                    OnAppReloadDatabase();
                    break;
                case EAppCommands.LockPanes:
                    OnAppLockPanes();
                    break;
                case EAppCommands.AboutBox:
                    OnAppAboutBox();
                    break;
                case EAppCommands.ContactOblaRo:
                    OnAppContactOblaRo();
                    break;
                case EAppCommands.HelpCenter:
                    OnAppHelpCenter();
                    break;
                case EAppCommands.InstallUpdates:
                    OnAppInstallUpdates();
                    break;
                case EAppCommands.ReleaseLicense:
                    OnAppReleaseLicense();
                    break;
                case EAppCommands.HelpLiveKeyboard:
                    OnAppHelpLiveKeyboard();
                    break;
                case EAppCommands.ExportExhibitList:
                    OnAppExportExhibitList();
                    break;
                case EAppCommands.ImportLiveTreatments:
                    OnAppImportLiveTreatments();
                    break;
                case EAppCommands.ImportAsciiNotebooks:
                case EAppCommands.ImportXMLNotebooks:
                    OnAppImportNotebooks(eCommand);
                    break;
                case EAppCommands.ImportAsciiPresentations:
                case EAppCommands.ImportXMLPresentations:
                case EAppCommands.ImportAsciiDepoRuns:
                case EAppCommands.ImportXMLDepoRuns:
                case EAppCommands.ImportTextMapDepoRuns:
                    OnAppImportPresentations(eCommand);
                    break;
                case EAppCommands.ImportAsciiNames:
                    OnAppImportNames();
                    break;
                case EAppCommands.ImportAsciiBates:
                    OnAppImportBates();
                    break;
                case EAppCommands.ShowFileExplorer:
                case EAppCommands.ShowMediaBar:
                case EAppCommands.ShowViewer:
                case EAppCommands.ShowProperties:
                case EAppCommands.ShowTranscripts:
                case EAppCommands.ShowVideo:
                case EAppCommands.ShowNotebooks1:
                case EAppCommands.ShowNotebooks2:
                case EAppCommands.ShowErrors:
                case EAppCommands.ShowVersions:
                case EAppCommands.ShowDiagnostics:
                    // Every Show command except ShowAll goes to the single visibility toggle,
                    // which receives the command to pick the pane.
                    OnAppToggleVisibility(eCommand);
                    break;
                case EAppCommands.ShowAll:
                    OnAppShowAll();
                    break;
                case EAppCommands.GoLive:
                    OnAppGoLive();
                    break;
                case EAppCommands.Copy:
                    OnAppCopy();
                    break;
                case EAppCommands.Paste:
                    OnAppPaste();
                    break;
                case EAppCommands.FindWorkspace:
                    OnAppFindWorkspace();
                    break;
                case EAppCommands.SaveWorkspace:
                    OnAppSaveWorkspace();
                    break;
                case EAppCommands.ShowWorkspaceBar:
                    OnAppShowWorkspaceBar();
                    break;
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
                    // The sixteen workspace commands share one handler, which turns the command
                    // into an index.
                    OnAppLoadWorkspace(eCommand);
                    break;
                case EAppCommands.Debug1:
                case EAppCommands.Debug2:
                    // Debug2 is routed to OnAppDebug, but only Debug1 has an action there.
                    OnAppDebug(eCommand);
                    break;
                case EAppCommands.BackgroundQueueErrors:
                    OnAppShowCrawlerErrors();
                    break;
                case EAppCommands.BackgroundQueue:
                    OnAppToggleBackgroundQueue();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// A relative workspace file name is resolved against the application folder for built-in
        /// workspaces and against the app-data folder for custom ones. The folder and name are
        /// joined with no separator, so the folder string needs a trailing separator. View states
        /// and LastWorkspace are updated only when the load succeeds.
        /// </summary>
        private void OnAppClickWorkspace(COCWorkspace appWorkspace, bool bIsCustom)
        {
            string strFilespec = appWorkspace.Filename;

            if (!Path.IsPathRooted(strFilespec))
            {
                if (!bIsCustom)
                {
                    strFilespec = string.Format("{0}{1}", m_strAppFolder, strFilespec);
                }
                else
                {
                    strFilespec = string.Format("{0}{1}", m_strAppDataFolder, strFilespec);
                }
            }
            
            if (LoadWorkspace(strFilespec))
            {
                SetViewStates();
                m_appSettings.LastWorkspace = strFilespec;
            }
        }

        /// <summary>
        /// Debug1 opens the waveform viewer with its event trigger attached to the application's.
        /// Every other value does nothing.
        /// </summary>
        private void OnAppDebug(EAppCommands eCommand)
        {
            if (eCommand == EAppCommands.Debug1)
            {
                CFWaveformViewer OFrmWaveform = new CFWaveformViewer();
                m_sysEventTrigger.Attach(OFrmWaveform.SysEventTrigger);
                OFrmWaveform.ShowDialog(this);
            }
        }

        /// <summary>
        /// Terminate runs before Application.Exit so the form's own shutdown work happens before
        /// the message loops end.
        /// </summary>
        private void OnAppExit()
        {
            Terminate();
            Application.Exit();
        }

        /// <summary>
        /// The dialog starts in the app-data folder. FilterIndex is 1-based, so 2 preselects the
        /// filter that shows both workspace types. The keyboard hook stays off while the dialog is
        /// open and is switched back on in finally, even when loading throws.
        /// </summary>
        private void OnAppFindWorkspace()
        {
            OpenFileDialog oDialog = null;

            try
            {
                oDialog = new OpenFileDialog();
                oDialog.CheckFileExists = true;
                oDialog.CheckPathExists = true;
                oDialog.Multiselect = false;
                oDialog.Title = "Open File";
                oDialog.Filter = "User Workspaces (*.uws)|*.uws|All Workspaces (*.uws,*.dws)|*.uws;*.dws|All Files (*.*)|*.*";
                oDialog.InitialDirectory = m_strAppDataFolder;
                oDialog.FilterIndex = 2;

                this.DisableKeyboardHook(true);

                if (oDialog.ShowDialog() == DialogResult.OK)
                {
                    if (LoadWorkspace(oDialog.FileName))
                    {
                        SetViewStates();
                        // store a revised last workspace filespec in the prefs
                        if (m_appSettings != null)
                        {
                            m_appSettings.LastWorkspace = oDialog.FileName;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_sysEventTrigger.FireError(this, "OnAppFindWorkspace", m_errFormatter.Message(EF_ON_APP_FIND_WORKSPACE_EX), e);
            }
            finally
            {
                this.DisableKeyboardHook(false);
            }
        }

        /// <summary>
        /// The index is the command's offset from Workspace1, which relies on Workspace1 to
        /// Workspace16 being consecutive enum values. For example, Workspace3 gives index 2, the
        /// third entry of m_workspaceFiles. Commands past the number of listed files, or past 16,
        /// do nothing.
        /// </summary>
        private void OnAppLoadWorkspace(EAppCommands eCommand)
        {
            int iIndex = 0;

            try
            {
                iIndex = ((int)eCommand) - ((int)EAppCommands.Workspace1);
                if (iIndex >= 0 && iIndex < 16 && iIndex < m_workspaceFiles.Count)
                {
                    if (LoadWorkspace(m_workspaceFiles[iIndex].FullPath))
                    {
                        SetViewStates();
                        m_appSettings.LastWorkspace = m_workspaceFiles[iIndex].FullPath;
                    }
                }
            }
            catch (Exception e)
            {
                m_sysEventTrigger.FireError(
                    this,
                    "OnAppLoadWorkspace",
                    m_errFormatter.Message(16),
                    e);
            }
        }

        /// <summary>
        /// Each call flips the pause state, so two calls in a row return the queue to its previous
        /// state.
        /// </summary>
        private void OnAppToggleBackgroundQueue()
        {
            m_processingQueue.IsPaused = !m_processingQueue.IsPaused;
        }

        /// <summary>
        /// Shows the processing status dialog that lists background queue errors.
        /// </summary>
        private void OnAppShowCrawlerErrors()
        {
            m_processingStatus.ShowDialog();
        }

        /// <summary>
        /// Locking follows the inverse of the toolbar button's current Checked state. Any
        /// exception, including a failed cast of the tool, is ignored and leaves the panes as they
        /// were.
        /// </summary>
        private void OnAppLockPanes()
        {
            StateButtonTool oMenuButton = null;

            try
            {
                oMenuButton = (StateButtonTool)GetUltraTool(EAppCommands.LockPanes);
                if (oMenuButton != null)
                {
                    SetPanesLocked(!oMenuButton.Checked);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// First writes the current settings to the settings file, ignoring any failure, and points
        /// the preferences editor at that same file. Next it fills in case details, or blanks them
        /// when no case is open, and lets the database and each view push their values. It then
        /// runs the editor with the keyboard hook off. Only when Execute returns 1 are the user
        /// preferences and source types reloaded from the file. The database and views are then
        /// told, through bNoUpdateViews, whether they need to refresh.
        /// </summary>
        private void OnAppSetPreferences()
        {
            bool bNoUpdateViews = true;

            try
            {
                try
                {
                    m_appSettingsFile.Open(m_strAppSettingsFileSpec);
                    m_appSettings.Save(m_appSettingsFile);
                    m_appSettingsFile.Save("1.0");
                }
                catch
                {
                }
                m_ocxPreferences.Filename = m_strAppSettingsFileSpec;

                if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
                {
                    m_ocxPreferences.CaseName = m_caseDatabase.CaseName;
                    m_ocxPreferences.CaseFolder = m_caseDatabase.Folder;

                    if (m_caseDatabase.CaseSettings != null && m_caseDatabase.CaseSettings.Station != null)
                    {
                        // A station name from the case settings takes precedence. The machine name
                        // fills in only when this leaves the name empty.
                        m_ocxPreferences.ComputerName = m_caseDatabase.CaseSettings.Station.Name;
                    }
                    // if no computer name, use the system computer name
                    if (m_ocxPreferences.ComputerName.Length == 0)
                    {
                        m_ocxPreferences.ComputerName = System.Environment.MachineName;
                    }
                    // allow db to update preferences
                    m_caseDatabase.OnBeforeSetPreferences();
                }
                else
                {
                    m_ocxPreferences.CaseFolder = "";
                    m_ocxPreferences.CaseName = "";
                }

                // allow appviews to update preferences
                for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
                {
                    if (m_appViews[i] != null)
                    {
                        m_appViews[i].OnBeforeSetPreferences();
                    }
                }

                // forcibly deactivate the keyboard hook
                this.DisableKeyboardHook(true);

                // A result of 1 is what triggers reading back the edited settings. Any other
                // result leaves the in-memory settings as they were and keeps bNoUpdateViews true.
                if (m_ocxPreferences.Execute() == 1)
                {
                    bool bModifiedDockingManager = false;

                    m_appSettingsFile.Open(m_strAppSettingsFileSpec);
                    m_appSettings.UpdateUserPreferences(m_appSettingsFile);
                    m_sourceTypes.Load(m_appSettingsFile, ref bModifiedDockingManager);

                    bNoUpdateViews = false;
                }

                if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
                {
                    m_caseDatabase.OnAfterSetPreferences(bNoUpdateViews);

                    // An empty case name from the editor keeps the database's current name, and an
                    // unchanged name is not written back.
                    if (m_ocxPreferences.CaseName.Length > 0 && m_ocxPreferences.CaseName != m_caseDatabase.CaseName)
                    {
                        m_caseDatabase.CaseName = m_ocxPreferences.CaseName;
                    }

                    // Control states are refreshed only when the preferences were accepted and a
                    // case is open.
                    if (!bNoUpdateViews)
                    {
                        SetControlStates();
                    }
                }

                // Views are told after the database, so each view sees preferences the database
                // has already applied.
                for (int i = 0; i < EF_LOAD_WORKSPACE_EX; i++)
                {
                    if (m_appViews[i] != null)
                    {
                        m_appViews[i].OnAfterSetPreferences(bNoUpdateViews);
                    }
                }
            }
            catch (Exception e)
            {
                m_sysEventTrigger.FireError(
                    this,
                    "OnAppSetPreferences",
                    m_errFormatter.Message(EF_ON_APP_SET_PREFERENCES_EX),
                    e);
            }
            finally
            {
                this.DisableKeyboardHook(false);
            }
        }
        #endregion

        #endregion
    }
}
