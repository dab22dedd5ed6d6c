using OblaRo.Processing;
using RENLAREL.OblaRo.Base.Views;
using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.CSLib.Xml;
using RENLAREL.OblaRo.Core;
using RENLAREL.OblaRo.Database;
using RENLAREL.OblaRo.Reports;
using RENLAREL.OblaRo.UI;
using RENLAREL.OblaRo.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RENLAREL.OblaRo.App
{
    public partial class COCAppForm : System.Windows.Forms.Form
    {
        private void OnCmdActivate(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///     The OnCmdActivate method will be invoked whenever the framework receives the
            ///     App_Activate command. 
            ///     
            ///     If ToggleMode is specified in the command then OblaRo will toggle the associated 
            ///     pane and activate it.
            /// </summary>

            COCCommandParameter objParam;
            bool bToggle = false;
            bool bInitializeWorkspace = false;
            // if ToggleMode parameter has been specified and it's set to 'y' then toggle visibility.

            if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_APP_TOGGLE_VISIBILITY)) != null)
                bToggle = objParam.AsBoolean();
            // if we are to initialize the workpanel, then set our flag

            if ((objParam = Args.GetParameter(EOCCommandParameters.EF_INITIALIZE_WORKSPACE_EX)) != null)
                bInitializeWorkspace = objParam.AsBoolean();


            if (Args.Objects != null && Args.Objects.Count > 0)
            {
                COCObject L1 = Args.Objects[0];
                COCObject objNew = null;
                CCxL1Record l1 = L1.IL1Record as CCxL1Record;
                CCxL2Record l2 = L1.IL2Record as CCxL2Record;
                string sFile = null;

                // The L2 record is checked first and judged by its IsPDF flag. The L1 record is
                // used only when there is no PDF L2 record, and it is judged by a case-insensitive
                // ".pdf" suffix on its file spec.
                if (l2 != null && l2.IsPDF)
                    sFile = l2.GetFileSpec();
                else if (l1 != null && l1.GetFileSpec().ToLower().EndsWith(".pdf"))
                    sFile = l1.GetFileSpec();
                // Only a PDF whose file is missing is repaired, and only when a .tif or .jpg with
                // the same base name sits beside it. A PDF that still exists, or a missing one
                // with no image sibling, goes straight on to activation unchanged.
                if (sFile != null && !File.Exists(sFile))
                {
                    // Only the file name is kept, without its folder. The catch block writes it
                    // back into Filename if the repair throws.
                    string origFile = Path.GetFileName(sFile);
                    bool bHasTif = File.Exists(Path.ChangeExtension(sFile, ".tif"));
                    bool bHasJpg = File.Exists(Path.ChangeExtension(sFile, ".jpg"));

                    if (bHasTif || bHasJpg)
                    {
                        try
                        {
                            string ext = null;
                            if (l2 != null)
                            {
                                // The name is re-read before deciding. If the stored name already
                                // ends in .tif or .jpg, the rename below is skipped and the views
                                // are only refreshed.
                                l2.ReloadFilename();
                                ext = Path.GetExtension(l2.GetFileSpec()).ToLower();
                            }
                            else if (l1 != null)
                            {
                                l1.ReloadFilename();
                                ext = Path.GetExtension(l1.GetFileSpec()).ToLower();
                            }
                            if (ext == ".pdf")
                            {
                                if (l2 != null)
                                {
                                    objNew = new COCObject(l2);
                                    // When both siblings exist, .tif wins over .jpg, so "a.pdf"
                                    // becomes "a.tif". Reload is set on objNew only if the
                                    // database update succeeds.
                                    l2.Filename = Path.ChangeExtension(l2.Filename, bHasTif ? ".tif" : ".jpg");
                                    if (m_caseDatabase.Update(objNew, null, null))
                                        objNew.Reload = true;
                                    // The extension is taken again after the rename so the image
                                    // check below sees ".tif" or ".jpg" and refreshes the views.
                                    ext = Path.GetExtension(l2.GetFileSpec()).ToLower();
                                }
                                else if (l1 != null)
                                {
                                    objNew = new COCObject(l1);
                                    l1.Filename = Path.ChangeExtension(l1.Filename, bHasTif ? ".tif" : ".jpg");
                                    if (m_caseDatabase.Update(objNew, null, null))
                                        objNew.Reload = true;
                                    ext = Path.GetExtension(l1.GetFileSpec()).ToLower();
                                }

                            }
                            // Views are refreshed with the original command object L1, marked for
                            // reload, not with objNew. If the extension is still anything else, no
                            // view is told.
                            if (ext == ".tif" || ext == ".jpg")
                            {
                                L1.Reload = true;
                                for (int ViewId = 0; ViewId < EF_LOAD_WORKSPACE_EX; ViewId++)
                                    if (m_appViews[ViewId] != null)
                                        m_appViews[ViewId].OnUpdated(L1);
                            }
                        }
                        catch (Exception e)
                        {
                            // revert to the Pdf filename
                            if (l2 != null)
                                l2.Filename = origFile;
                            else if (l1 != null)
                                l1.Filename = origFile;
                            // When the repair fails, the error is reported and activation still
                            // goes ahead with the reverted name.
                            m_sysEventTrigger.FireError(this, "OnCmdActivate", e.Message, true);
                        }

                    }
                }
            }

            // if we got ToggleYAppView then let's find the view and toggle it
            if (bToggle)
            {
                if (m_wndMediaBar != null)
                {
                    m_wndMediaBar.Select(Args.Objects[0], false, bInitializeWorkspace);
                    // if our mediabar is invisible then make it visible

                    if (!IsVisible(m_wndMediaBar))
                        SetAppViewVisible(EOCAppViews.EF_MEDIA_BAR_VIEW, true, true, false);
                }
            }

            // Each view activates inside its own try, so one failing view is reported and the rest
            // still activate.
            if (Args.Objects != null && Args.Objects.Count > 0)        // Activate the object in all views...
                for (int iAppViewId = 0; iAppViewId < EF_LOAD_WORKSPACE_EX; iAppViewId++)
                    if (m_appViews[iAppViewId] != null)
                    {
                        try
                        {
                            m_appViews[iAppViewId].Activate(Args.Objects[0], (EOCAppViews)Args.AppViewId, Args.ChildViewId);
                        }
                        catch (Exception iExc)
                        {
                            m_sysEventTrigger.FireError(this, "OnCmdActivate", m_errFormatter.Message(EF_ON_CMD_ACTIVATE_EX, ((EOCAppViews)iAppViewId).ToString()), iExc);
                        }
                    }

            // Update the status of the object...
            Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;
            // Success is reported even if some views failed to activate.
            Args.Successful = true;
        }

        private void OnCmdOpenFileExplorer(object O, COCCommandArgs Args)
        {
            bool bSuccess = false;
            COCCommandParameter objParam;
            bool bWindowsExplorer = false;
            bool bModal = false;
            string sPath = "";
            EOCSourceTypes eSourceType = EOCSourceTypes.EF_NONE;

            // We need some objects...
            try
            {
                if (Args.Objects != null && Args.Objects.Count > 0 && m_caseDatabase != null)
                {
                    // The path comes from the object's media record if it has one. Otherwise it is
                    // the case folder for its media type, and otherwise it stays empty.
                    if (Args.Objects[0].GetMediaRecord() != null)       // If we have a record, we start there...
                        sPath = m_caseDatabase.GetFileSpec(Args.Objects[0].GetMediaRecord());
                    else if (Args.Objects[0].MediaType != EOCMediaTypes.EF_NONE)  // Get the case sub-folder for the media type...
                        sPath = m_caseDatabase.GetCasePath(Args.Objects[0].MediaType);
                }

                // Get the WindowsExplorer mode flag...
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_EXPLORER_WINDOWSMODE)) != null)
                    bWindowsExplorer = objParam.AsBoolean();

                // Get the Modal flag
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_EXPLORER_MODAL)) != null)
                    bModal = objParam.AsBoolean();

                // A source type that cannot be read as an integer is ignored, and EF_NONE stays in
                // force.
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_EXPLORER_SOURCETYPE)) != null)
                {
                    try
                    {
                        eSourceType = (EOCSourceTypes)objParam.AsInteger();
                    }
                    catch
                    {
                    }
                }


                // Start Explorer...
                if (bWindowsExplorer)
                {
                    // The modal Windows explorer goes through the file explorer pane and receives
                    // the source type. The non-modal one is opened by COCHelper with the path
                    // only.
                    if (bModal)
                        bSuccess = m_wndFileExplorer.OpenWinFileExplorer(sPath, eSourceType);
                    else
                        bSuccess = COCHelper.OpenWinFileExplorer(sPath);
                }
                else
                {
                    // If we got our Explorer window, show it...
                    if (!IsVisible(m_wndFileExplorer))
                        SetAppViewVisible(EOCAppViews.EF_FILE_EXPLORER_VIEW, true, true, false);

                    // Should we select/activate a specific asset folder?
                    if (sPath.Length > 0)
                        bSuccess = m_wndFileExplorer.SelectFolder(sPath);
                    else
                        bSuccess = true;
                }

            }
            catch (Exception iExc)
            {
                m_sysEventTrigger.FireError(this, "OnCmdOpenFileExplorer", m_errFormatter.Message(EF_ON_CMD_OPEN_FILE_EXPLORER_EX, (bWindowsExplorer) ? "Windows" : "application", sPath), iExc);
            }

            // Update the status of the object...
            Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;

            // Mark the command as completed
            Args.Successful = bSuccess;
        }

        private void OnCmdScrubber(object O, COCCommandArgs Args)
        {
            // Nothing happens, and Successful is left untouched, when the media viewer is missing
            // or disposed, or when no object is given.
            if (m_wndMediaViewer != null && !m_wndMediaViewer.IsDisposed && Args != null && Args.Objects != null && Args.Objects.Count > 0)
            {
                // A hidden viewer is shown and the view states are refreshed before the scrubber
                // runs.
                if (!m_wndMediaViewer.PaneVisible)
                {
                    SetAppViewVisible(EOCAppViews.EF_MEDIAVIEWER_VIEW, true, false, false);
                    SetViewStates();
                }

                Args.Successful = m_wndMediaViewer.ExecuteScrubber(Args);
            }
        }

        private void OnCmdAdd(object O, COCCommandArgs Args)
        {
            COCCommandParameter objParam;
            COCDbaseResults objResults = new COCDbaseResults();
            bool bReturnSelection = false;

            if (Args != null && m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_APP_RETURN_SELECTION)) != null)
                    bReturnSelection = objParam.AsBoolean();
                // Without the grouped-event parameter, only the first object is added to the
                // database. With it, nothing is written to the database. All objects are wrapped
                // as sub-objects of one new container that is reported as added, so listeners see
                // a single grouped event.
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_CMD_GROUPEDEVENT)) == null)
                {

                    Args.Successful = m_caseDatabase.Add(Args.Objects[0], Args.Parameters, objResults);
                }
                else
                {
                    COCObject newObj = new COCObject();
                    // setting the subObjects in new add
                    foreach (COCObject o in Args.Objects)
                    {
                        newObj.SubObjects.Add(o);
                    }
                    objResults.Added.Add(newObj);
                    Args.Successful = true;
                }

                // Update the status of the object...
                Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;

                if (Args.Successful)
                {
                    Notify(objResults);
                    // A selection is returned only when something was added and the first added
                    // item has sub-objects. The media bar then selects the first of them.
                    if (bReturnSelection && m_wndMediaBar != null && objResults.Added.Count > 0 && objResults.Added[0].SubObjects.Count > 0)
                        m_wndMediaBar.Select(objResults.Added[0].SubObjects[0], true, false);
                }
            }
        }

        private void OnCmdAddListener(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdAddListener method will called whenever the MaincForm receives
            /// * the App_AddListener command. The purpose of the command is to add the provided
            /// * interface into our internal array of registered listener objects.
            /// </summary>

            if (Args == null || Args.Objects == null || Args.Objects.Count == 0)
            {
                return;
            }

            Args.Successful = false;
            try
            {
                if (m_appListeners != null && Args.Objects[0].IAppListener != null)
                {
                    // Add the supplied interface to our internal collection...

                    if (!m_appListeners.Contains(Args.Objects[0].IAppListener))
                        m_appListeners.Add(Args.Objects[0].IAppListener);

                    Args.Successful = true;
                }
            }
            catch (Exception iExc)
            {
                m_sysEventTrigger.FireDiagnostic(this, "OnCmdAddListener", iExc);
            }
        }

        private void OnCmdRemoveListener(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdRemoveListener method will called whenever the MainForm receives
            /// * the App_RemoveListener command. The purpose of the command is to remove the
            /// * interface object previously added to our internal array of listener objects.
            /// </summary>

            if (Args == null || Args.Objects == null || Args.Objects.Count == 0)
            {
                return;
            }

            Args.Successful = false;
            try
            {
                if (m_appListeners != null && Args.Objects[0].IAppListener != null)
                {
                    // Remove the supplied interface from our internal collection...

                    if (m_appListeners.Contains(Args.Objects[0].IAppListener))
                        m_appListeners.Remove(Args.Objects[0].IAppListener);

                    Args.Successful = true;
                }
            }
            catch (Exception iExc)
            {
                m_sysEventTrigger.FireDiagnostic(this, "OnCmdRemoveListener", iExc);
            }
        }

        private void OnCmdMove(object O, COCCommandArgs Args)
        {
            if (Args != null && m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                Args.Successful = m_caseDatabase.Move(Args.Objects[0], Args.Parameters);
                Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;

                if (Args.Successful)
                {
                    for (int ViewId = 0; ViewId < EF_LOAD_WORKSPACE_EX; ViewId++)
                    {
                        if (m_appViews[ViewId] != null)
                        {
                            try
                            {
                                // A view that throws on OnMoved is skipped silently so the others
                                // are still told.
                                m_appViews[ViewId].OnMoved(Args.Objects[0]);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        private void OnCmdMerge(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdMerge method will be called whenever the framework receives the 
            /// * merge command. OnCmdMerge instructs the hosted COCCaseDatabase object 
            /// * to merge the given object and notifies all views of the added objects.
            /// </summary>
            COCDbaseResults objResults = new COCDbaseResults();
            COCCommandParameter objParam;
            bool bReturnSelection = false;

            if (Args == null || m_caseDatabase == null || m_caseDatabase.CxL1Records == null)
                return;

            // We need to tell the recipient if they need to return a selection.
            if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_APP_RETURN_SELECTION)) != null)
                bReturnSelection = objParam.AsBoolean();

            Args.Successful = m_caseDatabase.Merge(Args.Objects[0], objResults);
            Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;

            if (Args.Successful && objResults.Added.Count > 0)
            {
                // Views are told only about the first added result and its sub-objects.
                for (int iAppViewId = 0; iAppViewId < EF_LOAD_WORKSPACE_EX; iAppViewId++)
                    if (m_appViews[iAppViewId] != null)
                        m_appViews[iAppViewId].OnAdded(objResults.Added[0], objResults.Added[0].SubObjects);

                // If they want a selection returned, we'll do it here...
                if (bReturnSelection && m_wndMediaBar != null)
                    m_wndMediaBar.Select(objResults.Added[0].SubObjects[0], true, false);
            }
        }

        private void OnCmdExport(object O, COCCommandArgs Args)
        {
            if (Args == null)
                return;
            if (m_caseDatabase == null)
                return;
            if (m_caseDatabase.CxL1Records == null)
                return;

            try
            {
                // The keyboard hook is turned off for the export and turned back on in finally,
                // even if the export throws. The early returns happen before it is ever turned
                // off.
                DisableKeyboardHook(true);

                Args.Successful = m_caseDatabase.Export(Args.Parameters, Args.Objects);
            }
            catch (Exception e)
            {
                m_sysEventTrigger.FireDiagnostic(this, "OnCmdExport", e);
            }
            finally
            {
                DisableKeyboardHook(false);
            }
        }

        private void OnCmdGenerateReport(object O, COCCommandArgs Args)
        {
            try
            {
                if (Args != null && m_caseDatabase != null && m_caseDatabase.CxL1Records != null && m_appReportGenerator != null)
                {
                    DisableKeyboardHook(true);

                    // The generator is handed the current database and settings on every call, so
                    // each report uses whatever case is open at that moment.
                    m_appReportGenerator.CaseDatabase = m_caseDatabase;
                    m_appReportGenerator.AppSettings = m_appSettings;
                    m_appReportGenerator.LocalSettings = m_caseDatabase.LocalSettings;

                    Args.Successful = m_appReportGenerator.Generate(Args.Objects, Args.Parameters);
                }
            }
            catch (Exception e)
            {
                m_sysEventTrigger.FireError(this, "OnCmdGenerateReport", m_errFormatter.Message(EF_ON_CMD_GENERATE_REPORT_EX), e);
            }
            finally
            {
                // This re-enable also runs when the guard failed and the hook was never turned
                // off.
                DisableKeyboardHook(false);
            }
        }

        private void OnCmdImport(object O, COCCommandArgs Args)
        {
            COCDbaseResults objResults = new COCDbaseResults();

            if (Args == null)
                return;
            if (Args.Objects == null)
                return;
            if (Args.Objects.Count == 0)
                return;
            if (m_caseDatabase == null)
                return;
            if (m_caseDatabase.CxL1Records == null)
                return;

            try
            {
                DisableKeyboardHook(true);

                Args.Successful = m_caseDatabase.Import(Args.Parameters, Args.Objects[0], objResults);
                Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;

                if (Args.Successful)
                {
                    Notify(objResults);
                }
            }
            catch { }
            finally
            {
                DisableKeyboardHook(false);
            }
        }

        private void OnCmdFinishDrag(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///     The OnCmdFinishDrag method will be called whenever the framework receives the 
            ///     Proj_FinishDrag command. OnCmdFinishDrag will be called after the framework received
            ///     the Proj_RegisterFiles command and all views, engines and registered objects have
            ///     processed the command.
            /// </summary>

            for (int iAppViewId = 0; iAppViewId < EF_LOAD_WORKSPACE_EX; iAppViewId++)
            {
                if (m_appViews[iAppViewId] != null)
                {
                    try
                    {
                        // A drag that started in the file explorer view ends as a register drag in
                        // every view. A drag from any other view ends as a data drag. A view that
                        // throws is skipped.
                        if (Args.AppViewId == (int)EOCAppViews.EF_FILE_EXPLORER_VIEW)
                            m_appViews[iAppViewId].OnCompleteRegisterDrag();
                        else
                            m_appViews[iAppViewId].OnCompleteDataDrag();
                    }
                    catch { }
                }
            }

        }

        private void OnCmdCopy(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdCopy method will be called whenever the framework receives the 
            /// * Proj_Copy command. OnCmdCopy instructs the framework to add the given objects
            /// * to our internal application clipboard. We also copy the primary barcode to the
            /// * windows clipboard for compatibility reasons.
            /// </summary>
            string sBarcode = "";

            if (m_appClipboard != null && Args.Objects != null)
            {
                // The internal clipboard is replaced, not appended to.
                m_appClipboard.Clear();

                foreach (COCObject o in Args.Objects)
                    m_appClipboard.Add(o);

                // The barcode stays empty when the first object has no media record. The empty
                // string is still placed on the Windows clipboard.
                if (Args.Objects.Count > 0 && Args.Objects[0].GetMediaRecord() != null)
                    sBarcode = Args.Objects[0].GetMediaRecord().GetBarcode();

                // Copy barcode to the standard Windows clipboard...
                try { Clipboard.SetDataObject(sBarcode, false); }
                catch { }


                for (int iAppViewId = 0; iAppViewId < EF_LOAD_WORKSPACE_EX; iAppViewId++)
                {
                    if (m_appViews[iAppViewId] != null)
                        m_appViews[iAppViewId].OnClipboardUpdated();
                }
            }
            Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;

            Args.Successful = true;
        }

        private void OnCmdDelete(object O, COCCommandArgs Args)
        {
            var objResults = new COCDbaseResults();

            if (Args == null || m_caseDatabase == null || m_caseDatabase.CxL1Records == null)
                return;

            // Success is set before deleting, so the command reports success even when Delete
            // returns false. In that case no notification is sent.
            Args.Successful = true;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            if (m_caseDatabase.Delete(Args.Objects[0], Args.Parameters, objResults))
            {
                if (Args.Objects[0].SubObjects != null)
                {
                    var PdfPages = new List<CCxL2Record>();
                    var Assets = new List<long>();

                    // Pending processing work for the deleted items is removed. Primary-type PDF
                    // pages are dequeued by their L2 records, and PDF-type L1 assets by their auto
                    // ids. Sub-objects of any other kind are left in the queue.
                    foreach (COCObject so in Args.Objects[0].SubObjects)
                    {
                        var l2 = so.IL2Record as CCxL2Record;

                        if (l2 != null)
                        {
                            if (l2.MediaType == EOCMediaTypes.EF_PRIMARY && l2.IsPDF)
                                PdfPages.Add(l2);
                        }
                        else
                        {
                            if (so.IL1Record != null)
                            {
                                if (so.IL1Record.GetMediaType() == EOCMediaTypes.EF_PDF)
                                    Assets.Add(so.IL1Record.GetAutoId());
                            }
                        }
                    }

                    if (PdfPages.Any())
                        m_processingQueue.DequeueRange(PdfPages);
                    if (Assets.Any())
                        m_processingQueue.DequeueRangeByL1IDs(Assets);
                }

                Notify(objResults);
            }
            // The wait cursor is restored only when this line is reached. An exception from Delete
            // or the dequeue calls leaves it showing.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void OnCmdEditDesignation(object objSender, COCCommandArgs Args)
        {
            var objResults = new COCDbaseResults();

            if (Args != null && m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                Args.Successful = true;

                // Success is reported even when editing returns false. Views are notified only
                // when it returns true.
                if (m_caseDatabase.EditDesignations(Args.Objects, Args.Parameters, objResults))
                    Notify(objResults);
            }
        }

        private void OnWMLoadCmdLine(ref Message rMsg)
        {
            /// <summary>
            ///  The OnWMLoadCmdLine method is used to handle the delayed loading of the
            /// * command line file stored in our data folder. Once the file is opened,
            /// * its command line is processed.
            /// * [ This is a private method that's caused by a registered message ]
            /// </summary>
            try
            {
                var cmdLine = new COCAppCmdLine();
                cmdLine.Folder = COCHelper.GetOblaRoDataFolder();
                if (cmdLine.Open(false))
                    ProcessCommandLine(cmdLine);
            }
            catch { }

            // The message result is always zero, whether the command line file opened, was missing
            // or failed while processing.
            rMsg.Result = IntPtr.Zero;
        }

        /// <summary>
        /// Returns true only for the toggle-visibility command, so the caller can treat every other
        /// command as unhandled.
        /// </summary>
        private bool OnWMAsyncCommand(EOCCommands eCommand, int iAppView)
        {
            /// <summary>
            ///  OnWMAsyncCommand is used to handle asynchronous commands initiated outside
            /// * this form's message loop. The pupose behind the mechanism is to allow embedded 
            /// * components to call postmessage with the appropriate command id. (i.e. associated
            /// * WM_USER+XX messages).
            /// </summary>

            COCCommandArgs objArgs = null;
            bool bHandled = false;

            try
            {
                switch (eCommand)
                {
                    case EOCCommands.EF_ON_APP_TOGGLE_VISIBILITY:
                        {
                            // An out-of-range view index is ignored but still counts as handled.
                            if (iAppView >= 0 && iAppView < EF_LOAD_WORKSPACE_EX)
                            {
                                // Do we have a command?
                                if ((objArgs = m_appViews[iAppView].AsyncCmdArgs) != null)
                                {
                                    // Re-Activate the command...
                                    OnCmdActivate(m_appViews[iAppView], objArgs);

                                    // Reset the async flag
                                    m_appViews[iAppView].AcknowledgeAsyncCommand(objArgs, true);

                                    // If it's visible, make sure it's in focus...
                                    if (IsVisible(iAppView) && !GetPane((EOCAppViews)iAppView).IsActive)
                                        GetPane((EOCAppViews)iAppView).Activate();
                                }
                            }

                            bHandled = true;
                            break;
                        }

                }

            }
            catch (Exception iExc)
            {
                // The view index is cast for the message even when it is out of range; an
                // undefined enum value prints as its number.
                m_sysEventTrigger.FireError(this, "OnWMAsyncCommand", m_errFormatter.Message(EF_WM_ASYNC_COMMAND_EX, eCommand, ((EOCAppViews)iAppView).ToString()), iExc);
            }

            return bHandled;
        }

        private void OnCmdOpen(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdOpen method will be called whenever the framework receives the 
            /// * Proj_Open command. OnCmdOpen opens the given object in the
            /// * requested views.
            /// </summary>

            COCCommandParameter objParam;
            bool bShowProperties = false;
            bool bOpenImagePlayer = false;
            bool bOpenVideoEditor = false;
            bool bOpenTranscript = false;
            bool bOpenInLive = false;

            if (Args.Objects != null && Args.Objects.Count > 0)
            {
                // Determine if the calling object wanted to show the properties window...
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_CMD_OPENPROPERTIES)) != null)
                    bShowProperties = objParam.AsBoolean();

                // Determine if we are supposed to snap the image viewer...
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_CMD_OPENIMAGEPLAYER)) != null)
                    bOpenImagePlayer = objParam.AsBoolean();

                // Determine if we are supposed to snap the video editor...
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_CMD_OPENVIDEOEDITOR)) != null)
                    bOpenVideoEditor = objParam.AsBoolean();

                // Determine if we are supposed to snap the transcript window...
                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_CMD_OPENTRANSCRIPTS)) != null)
                    bOpenTranscript = objParam.AsBoolean();

                if ((objParam = Args.GetParameter(EOCCommandParameters.EF_ON_CMD_OPENINLIVE)) != null)
                    bOpenInLive = objParam.AsBoolean();
                // Show properties?

                if (bShowProperties)
                {
                    if (m_wndProperties != null && !m_wndProperties.IsDisposed)
                    {
                        m_wndProperties.Open(Args.Objects[0], (EOCAppViews)Args.AppViewId, Args.ChildViewId);
                        SetAppViewVisible(EOCAppViews.EF_PROPERTIES_VIEW, true, false, false);
                    }
                }

                // Open in image player
                if (bOpenImagePlayer)
                {

                    if (m_wndMediaViewer != null && !m_wndMediaViewer.IsDisposed)
                    {
                        //if the assigned layer is transcript(WFTranscript(9)) open the CVTranscript
                        if (Args.Objects[0].MediaType == EOCMediaTypes.EF_STRANSCRIPT)
                        {
                            m_wndTranscripts.Open(Args.Objects[0], (EOCAppViews)Args.AppViewId, Args.ChildViewId);
                            SetAppViewVisible(EOCAppViews.EF_TRANSCRIPT_VIEW, true, true, false);
                        }
                        else
                        {
                            m_wndMediaViewer.Open(Args.Objects[0], (EOCAppViews)Args.AppViewId, Args.ChildViewId);
                            SetAppViewVisible(EOCAppViews.EF_MEDIAVIEWER_VIEW, true, true, false);
                        }
                    }
                }

                // Open in video editor
                if (bOpenVideoEditor)
                {
                    if (m_wndVideoEditor != null && !m_wndVideoEditor.IsDisposed)
                    {
                        m_wndVideoEditor.Open(Args.Objects[0], (EOCAppViews)Args.AppViewId, Args.ChildViewId);
                        SetAppViewVisible(EOCAppViews.EF_VIDEOEDITOR_VIEW, true, true, false);
                    }
                }

                if (bOpenTranscript)
                {
                    if (m_wndTranscripts != null && !m_wndTranscripts.IsDisposed)
                    {
                        m_wndTranscripts.Open(Args.Objects[0], (EOCAppViews)Args.AppViewId, Args.ChildViewId);
                        SetAppViewVisible(EOCAppViews.EF_TRANSCRIPT_VIEW, true, true, false);
                    }
                }

                // Each requested target is opened on its own, so one command can open several
                // views and also send the object to Live.
                if (bOpenInLive)
                {
                    SendToLive(Args.Objects[0].GetMediaRecord(), Args.Parameters);
                }
            }


            // Mark things as completed...
            Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;
            Args.Successful = true;
            SetViewStates();

            // set the focus back to the MediaBar so PlayCue hotkeys still work
            try
            {
                // Focus returns to the media bar only when the media bar issued the command, so
                // its PlayCue hotkeys keep working.
                if (object.ReferenceEquals(O, m_wndMediaBar))
                    m_wndMediaBar.Select();
            }
            catch { }

        }

        private void OnCmdPrint(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdPrint method will be called whenever the framework receives the 
            /// * Cmd_Print command. OnCmdPrint instructs the hosted object(s) to print
            /// * their associated media objects.
            /// </summary>
            Print(Args.Objects);
        }

        private void OnCmdRegisterFiles(object O, COCCommandArgs Args)
        {
            // Check for valid objects...
            if (Args.Objects == null || Args.Objects.Count == 0)
            {
                return;
            }

            try
            {
                // The drop target is copied into locals before registering. The delegates below
                // read these copies, and the fields are reset to their defaults at the end of this
                // method.
                EOCAppViews dropView = m_eDropAppViewId;
                int childView = m_iDropChildViewId;

                // Ask the CaseDatabase object to register the object we've been handed...
                if (m_caseDatabase.Register(Args.Objects[0].SourceFolder, Args.Parameters))
                {
                    // Signal all views
                    for (int iAppViewId = 0; iAppViewId < EF_LOAD_WORKSPACE_EX; iAppViewId++)
                        if (m_appViews[iAppViewId] != null)
                        {
                            // One delegate is built per view. It captures the loop index and runs
                            // before the loop moves on, because Invoke waits for the view's thread
                            // to finish it.
                            MethodInvoker signalView = delegate
                            {
                                // This result set is new and empty, so OnRegistered always
                                // receives an empty Added list here.
                                var objResults = new COCDbaseResults();
                                var objNotifyArgs = new DatabaseEventArgs();

                                // Completion is reported as coming from view 0 with no child view
                                // (-1). Only the drop target carries the real location.
                                objNotifyArgs.AppViewId = 0;
                                objNotifyArgs.ChildViewId = -1;

                                objNotifyArgs.DropOnAppViewId = dropView;
                                objNotifyArgs.DropOnChildViewId = childView;

                                m_appViews[iAppViewId].OnRegistered(Args.Objects[0], objResults.Added);

                                // Signal complete
                                m_appViews[iAppViewId].OnRegisterComplete(objNotifyArgs);
                            };

                            // Views created on another thread are called through Invoke, so their
                            // handlers run on that view's UI thread.
                            if (m_appViews[iAppViewId].InvokeRequired)
                                m_appViews[iAppViewId].Invoke(signalView);
                            else
                                signalView();
                        }
                    // PDF pages are queued for processing only after a successful register and
                    // after every view has been signalled.
                    m_processingQueue.EnqueueRange(m_caseDatabase.GetPdfPages(), false);
                }
            }
            catch (Exception iExc)
            {
                m_sysEventTrigger.FireError(this, "OnCmdRegisterFiles", m_errFormatter.Message(EF_ON_CMD_REGISTER_FILES_EX), iExc);
            }

            // Reset the drop info...
            m_eDropAppViewId = EOCAppViews.EF_MEDIA_BAR_VIEW;
            m_iDropChildViewId = -1;
        }

        private void OnCmdReorder(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdReorder method will be called whenever the framework receives the 
            /// * Proj_Reorder command. OnCmdReorder instructs the case database object to reorder
            /// * the given object and then signals all views and listeners.
            /// </summary>

            if (Args != null && m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                // Views and listeners are told about the reorder even when the database reports
                // failure.
                Args.Successful = m_caseDatabase.Reorder(Args.Objects[0]);
                Args.Objects[0].State = EOCObjectStates.EF_UNCHANGED;

                for (int iAppViewId = 0; iAppViewId < EF_LOAD_WORKSPACE_EX; iAppViewId++)
                {
                    if (m_appViews[iAppViewId] != null)
                        m_appViews[iAppViewId].OnReordered(Args.Objects[0]);
                }

                // Signal all listeners too...
                foreach (IOCListener listener in m_appListeners)
                {
                    // One failing listener does not stop the others from being told.
                    try
                    {
                        listener.OnReordered(Args.Objects[0]);
                    }
                    catch { }
                }
            }
        }

        private void OnCmdSetLiveNotebook(object O, COCCommandArgs Args)
        {
            /// <summary>
            ///  The OnCmdSetLiveNotebook method will be called whenever the framework receives the 
            /// * Proj_SetLiveNotebook command. OnCmdSetLive notebook instructs the case database  
            /// * object to check and if needed, swap the current live notebook with the one given.
            /// * 
            /// * Once the live notebook is changed, the OnCmdSetLiveNotebook will also notify all
            /// * of the views of the change...
            /// </summary>
            CCxNotebookRecord oldNotebook = null;
            CCxNotebookRecord newNotebook = null;

            if (Args != null && m_caseDatabase != null && m_caseDatabase.CxNotebooks != null)
            {
                oldNotebook = m_caseDatabase.CxLiveNotebook;
                // With no objects, the new notebook is null, and a different current live notebook
                // is cleared.
                if (Args.Objects != null && Args.Objects.Count > 0)
                    newNotebook = (CCxNotebookRecord)Args.Objects[0].INotebook;

                // The check compares references, so the same record instance set twice sends no
                // change notice to the views.
                if (!object.ReferenceEquals(oldNotebook, newNotebook))
                {
                    m_caseDatabase.CxLiveNotebook = newNotebook;

                    for (int iAppViewId = 0; iAppViewId < EF_LOAD_WORKSPACE_EX; iAppViewId++)
                    {
                        if (m_appViews[iAppViewId] != null)
                            m_appViews[iAppViewId].OnLiveNotebookChanged(oldNotebook, newNotebook);
                    }
                }

                // Success is reported whether or not the live notebook actually changed.
                Args.Successful = true;
            }
        }
    }

}
