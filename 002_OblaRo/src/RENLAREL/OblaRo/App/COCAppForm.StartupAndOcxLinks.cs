/*
 * Runs the main form's startup and its link with the peer application. After load, a background
 * worker downloads a JSON startup notice and may show it over the splash screen. The license check
 * then loops until the license is active or the form terminates, an optional update check runs on
 * a second worker, and a command-line case, the most recent case or the splash screen's choice is
 * opened. Views are registered into the shared m_appViews array indexed by EOCAppViews, and the
 * link handlers walk that array to push added or updated records to every view. SendToLive and the
 * installer helpers go the other way: one pauses the processing queue and sends a display request,
 * and the others pick and launch an updates installer.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Threading;

using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.Admin;
using RENLAREL.OblaRo.Boxes;
using RENLAREL.OblaRo.Base.Views;

using OCTextAx = AxOC_PREFERLib;

namespace RENLAREL.OblaRo.App
{
    // COCAppForm Client Code by Partial Class

    public partial class COCAppForm : System.Windows.Forms.Form
    {
        #region Local Methods for COCAppForm Client

        /// <summary>Check the Online Startup Settings</summary>
        private void CheckOnlineSettings()
        {
            // Any network, file or parse failure anywhere in the body reaches the empty catch at
            // the end, so the check simply ends without showing a message.
            try
            {
                var uri = "http://startup.example/files/Startup-v3.json";  //URI of the file to download.
                // GetTempFileName creates an empty file with a unique name, and File.Create below
                // truncates and refills it with the download.
                var fileName_Temp = Path.GetTempFileName();

                var req = System.Net.WebRequest.Create(uri);
                using (var resp = req.GetResponse())
                {
                    // The server's declared length bounds the read loop; total counts the bytes
                    // actually written so the finally block can tell a complete download from a
                    // short one.
                    long len = resp.ContentLength;
                    int total = 0;
                    var bytes = new byte[2048];
                    try
                    {
                        using (var fs = File.Create(fileName_Temp))
                        using (var responseStream = resp.GetResponseStream())
                        {
                            // The response is copied in 2048-byte chunks; a 5000-byte body is read
                            // as 2048, 2048 and 904 bytes, and the loop also stops early if the
                            // stream reports no more data.
                            for (; total < len; )
                            {
                                var read = responseStream.Read(bytes, 0, bytes.Length);
                                if (read <= 0) { break; }
                                fs.Write(bytes, 0, read);

                                total += read;
                            }
                        }
                    }
                    finally
                    {
                        // A download that ended before the declared length has its partial file
                        // deleted; the ReadAllText below then throws and the outer catch ends the
                        // check.
                        if (total < len)
                        {
                            try { File.Delete(fileName_Temp); }
                            catch { }
                        }
                    }
                }

                // JavaScriptSerializer maps the JSON properties onto COCOnlineSettings, and
                // GetLatestMessage picks the one notification to consider, or null.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var obj = File.ReadAllText(fileName_Temp);
                var response = ser.Deserialize<COCOnlineSettings>(obj);
                var message = response.GetLatestMessage();
                // Messages flagged ShowOnlyIfLicenseUpdateAvailable depend on the license status,
                // which CheckLicense sets on the UI thread while this worker runs.
                if (message != null && message.ShowOnlyIfLicenseUpdateAvailable)
                {
                    // The status is polled every 250 ms while it is still Unknown; i runs from 0
                    // to 10000 inclusive, so there are at most 41 sleeps (about 10.25 seconds),
                    // after which the current status is used anyway.
                    for (int i = 0, frequency = 10000; m_appLicenseService.Status == LicenseStatus.Unknown && i <= frequency; i += 250)
                    {
                        System.Threading.Thread.Sleep(250);
                    }

                    var hasActive = m_appLicenseService.Status.IsActive();
                    var usesQLM = m_appLicenseService.ActiveProvider is QLMLicenseProvider;
                    // The message survives when the license is not active, or when it is active
                    // through a QLMLicenseProvider; any other active provider drops it.
                    var hasUpdateAvailable = !hasActive || usesQLM;
                    if (!hasUpdateAvailable)
                    {
                        message = null;
                    }
                }

                // The field is copied to a local so the null test and the BeginInvoke use the same
                // splash instance.
                var spl = m_appSplashScreen;
                if (message != null && spl != null)
                {
                    // BeginInvoke queues ShowStartupMessage onto the splash screen's UI thread
                    // without waiting, because this code runs on a worker thread and a modal
                    // dialog must be shown from the UI thread.
                    spl.BeginInvoke(new Action(() =>
                    {
                        ShowStartupMessage(message);
                    }));
                }
            }
            catch { }
        }

        private void ShowStartupMessage(COCNotification message)
        {
            // A message is shown only when it is valid and its Id is greater than the last
            // dismissed Id; with 7 stored, a message with Id 7 is skipped and one with Id 8 is
            // shown.
            var lastDismissedID = m_appSettings.StartupMessageIdLastDismissed;
            if (message == null || !message.IsValid || message.Id <= lastDismissedID)
            {
                return;
            }

            var frm = new CFStartupMessage();
            frm.Message = message;
            // The dialog is modal and owned by MsgBoxWnd, which is the splash screen while it is
            // visible and the main form otherwise.
            frm.ShowDialog(MsgBoxWnd);
            // The Id is stored only when the user ticks the do-not-show option, so later messages
            // with higher Ids still appear.
            if (frm.DoNotShowAgain)
            {
                m_appSettings.StartupMessageIdLastDismissed = message.Id;
            }
        }

        /// <summary>
        /// BackgroundWorker runs this DoWork handler on a thread-pool thread, so CheckForUpdates
        /// runs off the UI thread.
        /// </summary>
        private void CheckForUpdatesHandler(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            CheckForUpdates();
        }

        /// <summary>
        /// Started from OnLoadComplete before CheckLicense, so the online check's license wait
        /// overlaps the license loop.
        /// </summary>
        private void CheckOnlineSettingsHandler(object sender, System.ComponentModel.DoWorkEventArgs e) {
            CheckOnlineSettings();
        }

        /// <summary>Check License Information</summary>
        private void CheckLicense()
        {
            // The status starts as Unknown, so an exception on the first attempt leaves it
            // inactive and the loop tries again.
            var licenseStatus = LicenseStatus.Unknown;
            
            // The service must be initialized with the dialog owner and settings file before
            // CheckLicense is called.
            m_appLicenseService.Initialize(MsgBoxWnd, m_appSettingsFile);

            // The loop blocks startup until the license becomes active or m_bTerminating is set,
            // retrying after every failed or inactive check.
            do
            {
                try
                {
                    licenseStatus = m_appLicenseService.CheckLicense(false);
                }
                catch (Exception ex)
                {
                    var msg = string.Format("Exception raised while validating license:\n\n{0}", ex.Message);
                    // When CheckLicense throws, licenseStatus still holds the previous attempt's
                    // result, so the alert appears only while the license is not yet active.
                    if (!licenseStatus.IsActive())
                    {
                        global::OblaRo.UI.Forms.AlertWindow.Show(m_appSplashScreen, msg, "Error");
                    }
                }
            } while (!licenseStatus.IsActive() && !m_bTerminating);

            // AppActivated is set whenever the loop exits, including an exit caused by termination
            // rather than an active license.
            if (m_appSettings != null)
            {
                m_appSettings.AppActivated = true;
            }
        }

        /// <summary>Initialize Application Views</summary>
        private void InitializeViews()
        {
            // sViewName holds the pane name of the view being initialized so the error message can
            // name the view that failed.
            String sViewName = "";
            try
            {
                // The processing status window is bound to m_processingQueue, the same queue that
                // SendToLive pauses.
                m_processingStatus = new global::OblaRo.UI.Forms.ProcessingStatusWindow(m_processingQueue);
                // Each view is stored at its EOCAppViews index; slots that are never assigned stay
                // null, and every loop over ViewMax in this file skips null slots.
                m_appViews[(int)EOCAppViews.ViewErrors] = m_wndErrors;
                m_appViews[(int)EOCAppViews.ViewDiagnostics] = m_wndDiagnostics;
                m_appViews[(int)EOCAppViews.ViewMediaBar] = m_wndMediaBar;
                m_appViews[(int)EOCAppViews.ViewFileExplorer] = m_wndFileExplorer;
                m_appViews[(int)EOCAppViews.ViewMediaViewer] = m_wndMediaViewer;
                m_appViews[(int)EOCAppViews.ViewProperties] = m_wndProperties;
                m_appViews[(int)EOCAppViews.ViewTranscripts] = m_wndTranscripts;
                m_appViews[(int)EOCAppViews.ViewVideoEditor] = m_wndVideoEditor;
                m_appViews[(int)EOCAppViews.ViewVersions] = m_wndVersions;
                m_appViews[(int)EOCAppViews.ViewNotebooks1] = m_ctrlNotebooks1;
                m_appViews[(int)EOCAppViews.ViewNotebooks2] = m_ctrlNotebooks2;
                for (int i = 0; i < (int)EOCAppViews.ViewMax; i++)
                {
                    if (m_appViews[i] != null)
                    {
                        sViewName = m_appViews[i].PaneName;
                        // The view's own index becomes its AppViewId.
                        m_appViews[i].AppViewId = i;
                        // Each view's commands are routed to OnOCCommand, and its event trigger is
                        // attached to the form's trigger so its events reach the form.
                        m_appViews[i].OCCommandEvent += new OCCommandHandler(OnOCCommand);
                        m_sysEventTrigger.Attach(m_appViews[i].SysEventTrigger);
                        m_appViews[i].RegisterSettings = m_registerSettings;
                        m_appViews[i].MediaTypes = m_mediaTypes;
                        m_appViews[i].SourceTypes = m_sourceTypes;
                        m_appViews[i].AppClipboard = m_appClipboard;
                        m_appViews[i].AppSettings = m_appSettings;
                        // Initialize is called last, after all shared services are assigned; an
                        // exception here stops the loop, so the remaining views are not
                        // initialized.
                        m_appViews[i].Initialize(m_appSettingsFile);
                    }
                }
            }
            catch (Exception ex)
            {
                m_sysEventTrigger.FireError(this, "InitializeViews",
                    m_errFormatter.Message((int)EOCAppResCodes.InitializeViewsEx, sViewName), ex);
            }
        }

        /// <summary>OCXLink Request Event Handler</summary>
        private void OnOcxLinkRequest(object O, RENLAREL.OblaRo.OCX.COcxLinkEventArgs Args)
        {
            // Commands other than the three handled are ignored, and any exception from a handler
            // is swallowed so it never propagates back to the link.
            try
            {
                switch (Args.Command)
                {
                    case RENLAREL.OblaRo.OCX.EOcxLinkCommands.AddTreatment:
                        OnOcxLinkAddTreatment(Args);
                        break;
                    case RENLAREL.OblaRo.OCX.EOcxLinkCommands.UpdateTreatment:
                        OnOcxLinkUpdateTreatment(Args);
                        break;
                    case RENLAREL.OblaRo.OCX.EOcxLinkCommands.AddToNotebook:
                        OnOcxLinkAddToNotebook(Args);
                        break;
                }
            }
            catch { }
        }

        /// <summary>OCXLink Response Event Handler</summary>
        private void OnOcxLinkResponse(object O, RENLAREL.OblaRo.OCX.COcxLinkEventArgs Args)
        {
        }

        /// <summary>Add Imported Treatment(s) Received from an OCXLink Application</summary>
        private void OnOcxLinkAddTreatment(RENLAREL.OblaRo.OCX.COcxLinkEventArgs Args)
        {
            // Results collects the objects that AddLiveTreatment creates for the imported source
            // file.
            RENLAREL.OblaRo.Database.COCDbaseResults Results = new RENLAREL.OblaRo.Database.COCDbaseResults();
            int nSleepMilliseconds = 0;
            // Treatments are added only while a case is open, meaning CxL1Records is loaded.
            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                m_caseDatabase.AddLiveTreatment(Args.SourceFile, Results);
                if (Results.Added.Count > 0)
                {
                    RENLAREL.OblaRo.CSLib.COCObject IParent;
                    int nView;
                    foreach (RENLAREL.OblaRo.CSLib.COCObject IObject in Results.Added)
                    {
                        IParent = IObject;
                        for (nView = 0; nView < (int)RENLAREL.OblaRo.CSLib.EOCAppViews.ViewMax; nView++)
                        {
                            if (m_appViews[nView] != null)
                            {
                                // Every registered view receives the new parent together with its
                                // sub-objects before any response is sent.
                                m_appViews[nView].OnAdded(IParent, IParent.SubObjects);
                            }
                        }
                        foreach (RENLAREL.OblaRo.CSLib.COCObject IChild in IParent.SubObjects)
                        {
                            // The same Args instance is cleared and refilled for each child, so
                            // the link receives one AddTreatment response per child record
                            // carrying its ids, barcode, file and flags.
                            Args.Clear();
                            Args.Command = RENLAREL.OblaRo.OCX.EOcxLinkCommands.AddTreatment;
                            Args.CaseFolder = m_caseDatabase.Folder;
                            Args.Barcode = IChild.IL3Record.GetBarcode();
                            Args.L1Id = IChild.IL1Record.GetAutoId();
                            Args.L2Id = IChild.IL2Record.GetAutoId();
                            Args.L3Id = IChild.IL3Record.GetAutoId();
                            Args.BarcodeId = IChild.IL3Record.GetBarcodeId();
                            Args.DisplayOrder = IChild.IL3Record.GetDisplayOrder();
                            Args.SourceFile = IChild.IL3Record.GetFileSpec();
                            Args.SplitScreenId = (IChild.IL3Record as RENLAREL.OblaRo.Database.CCxL3Record).SplitScreenId;
                            Args.Flags = IChild.IL3Record.GetFlags();
                            // The first response goes out immediately and each later one after an
                            // 800 ms pause; three children give pauses of 0, 800 and 800 ms, about
                            // 1.6 seconds in all.
                            if (nSleepMilliseconds > 0) { System.Threading.Thread.Sleep(nSleepMilliseconds); }
                            m_ocxLink.SendResponse(Args);
                            nSleepMilliseconds = 800;
                        }
                    }
                }
            }
        }

        /// <summary>Update Flags for Imported Treatments(s) Received from an OCXLink Application</summary>
        private void OnOcxLinkUpdateTreatment(RENLAREL.OblaRo.OCX.COcxLinkEventArgs Args)
        {
            RENLAREL.OblaRo.CSLib.COCObject IObject = null;
            RENLAREL.OblaRo.Database.CCxCaseRecord IRecord = null;
            string ocPRI = "";
            // The record key is the three ids joined by dots; ids 12, 3 and 45 give "12.3.45".
            ocPRI = string.Format("{0}.{1}.{2}", Args.L1Id, Args.L2Id, Args.L3Id);
            if (m_caseDatabase != null && m_caseDatabase.CxL1Records != null)
            {
                // Only the Flags value sent by the link is changed on the found record before it
                // is wrapped and written back.
                if ((IRecord = m_caseDatabase.GetCaseRecord(ocPRI, true)) != null)
                {
                    IRecord.Flags = Args.Flags;
                    IObject = new RENLAREL.OblaRo.CSLib.COCObject(IRecord);
                    // Views are notified only when the database update reports success.
                    if (m_caseDatabase.Update(IObject, null, null))
                    {
                        // Reload is set on the object handed to each view's OnUpdated call.
                        IObject.Reload = true;
                        for (int nView = 0; nView < (int)RENLAREL.OblaRo.CSLib.EOCAppViews.ViewMax; nView++)
                        {
                            if (m_appViews[nView] != null)
                            {
                                m_appViews[nView].OnUpdated(IObject);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Add Imported Treatments(s) Received from an OCXLink Application to the OblaRo Live Notebook</summary>
        private void OnOcxLinkAddToNotebook(RENLAREL.OblaRo.OCX.COcxLinkEventArgs Args)
        {
            RENLAREL.OblaRo.CSLib.COCCommandArgs Cmd = null;
            RENLAREL.OblaRo.CSLib.COCObject IObject = null;
            RENLAREL.OblaRo.CSLib.COCObject ISourceFile = null;
            RENLAREL.OblaRo.CSLib.COCObjects IObjects = null;
            RENLAREL.OblaRo.Database.CCxCaseRecord IRecord = null;

            try
            {
                // The barcode is looked up only when notebooks are loaded; otherwise IRecord stays
                // null and nothing happens.
                if (m_caseDatabase != null && m_caseDatabase.CxNotebooks != null)
                {
                    IRecord = m_caseDatabase.GetRecordFromBarcode(Args.Barcode, true);
                }
                if (IRecord != null)
                {
                    // When there is no live notebook yet, one is created on demand by an
                    // InsertEntity command for ViewNotebooks2 with an "OCLive" source file, passed
                    // to OnCmdAdd.
                    if (m_caseDatabase.CxLiveNotebook == null)
                    {
                        ISourceFile = new RENLAREL.OblaRo.CSLib.COCObject();
                        ISourceFile.SourceFile = new RENLAREL.OblaRo.CSLib.COCSourceFile("OCLive");
                        IObject = new RENLAREL.OblaRo.CSLib.COCObject();
                        IObject.DataType = RENLAREL.OblaRo.CSLib.EOCDataTypes.Notebook;
                        IObject.SourceObjects.Add(ISourceFile);
                        Cmd = new RENLAREL.OblaRo.CSLib.COCCommandArgs(
                            RENLAREL.OblaRo.CSLib.EOCCommands.InsertEntity,
                            (int)RENLAREL.OblaRo.CSLib.EOCAppViews.ViewNotebooks2,
                            IObject);
                        OnCmdAdd(this, Cmd);
                    }
                    // CxLiveNotebook is tested again, so if the creation above did not produce a
                    // notebook, the record is not added.
                    if (m_caseDatabase.CxLiveNotebook != null)
                    {
                        IObjects = new RENLAREL.OblaRo.CSLib.COCObjects();
                        IObjects.Add(new RENLAREL.OblaRo.CSLib.COCObject(IRecord));
                        AddToLiveNotebook(IObjects);
                    }
                }
            }
            catch { }
        }

        /// <summary>Send the Current Treatment or Presentation to OblaRo Live</summary>
        private void SendToLive(
            RENLAREL.OblaRo.CSLib.ICxCaseRecord ICaseRecord,
            RENLAREL.OblaRo.CSLib.COCCommandParameters cmdParameters)
        {
            RENLAREL.OblaRo.CSLib.COCCommandParameter Parameter = null;
            RENLAREL.OblaRo.OCX.COcxLinkEventArgs EventArgs = null;

            // The queue is paused and set to resume when the live copy exits only if it is running
            // now, so an existing pause is left as it is.
            if (!m_processingQueue.IsPaused)
            {
                m_processingQueue.Pause(false, null);
                m_processingQueue.ResumeWhenLiveExits();
            }
            if (m_appSettings != null && m_appSettings.SaveForLive)
            {
                //save current settings before starting OblaRo Live so that Live gets what is in this copy of OblaRo
                //in case copy of OblaRo that invoked Live has already made and saved any config changes
                try
                {
                    m_appSettings.Save(m_appSettingsFile);
                    m_appSettingsFile.Save();
                }
                catch { }
                m_appSettings.SaveForLive = false; //set to false so that child copy of OblaRo Live does not try to save the file again
            }

            try
            {
                // The SendDisplay request carries the case folder, the record's barcode when one
                // is given, and an optional first and last page-line pair.
                EventArgs = new RENLAREL.OblaRo.OCX.COcxLinkEventArgs(RENLAREL.OblaRo.OCX.EOcxLinkCommands.SendDisplay);
                EventArgs.CaseFolder = m_caseDatabase.Folder;
                if (ICaseRecord != null)
                {
                    EventArgs.Barcode = m_caseDatabase.GetBarcode(ICaseRecord);
                }
                if (cmdParameters != null && cmdParameters.Count > 0)
                {
                    // The CommandArgs parameter becomes FirstPGLN and the Object parameter becomes
                    // LastPGLN; a parameter that is absent leaves that field unset.
                    Parameter = cmdParameters.Find(RENLAREL.OblaRo.CSLib.EOCCommandParameters.CommandArgs);
                    if (Parameter != null)
                    {
                        EventArgs.FirstPGLN = Parameter.AsLong();
                    }
                    Parameter = cmdParameters.Find(RENLAREL.OblaRo.CSLib.EOCCommandParameters.Object);
                    if (Parameter != null)
                    {
                        EventArgs.LastPGLN = Parameter.AsLong();
                    }
                }
                // Any exception while building or sending the request is swallowed, so the caller
                // gets no indication of failure.
                m_ocxLink.SendRequest(EventArgs);
            }
            catch { }
        }

        /// <summary>Fire Import File(s) Command</summary>
        private void FireImportCmd(COCAppForm.EAppCommands eCommand)
        {
            RENLAREL.OblaRo.CSLib.COCCommandArgs Cmd = null;
            RENLAREL.OblaRo.CSLib.COCObjects Objects = null;
            RENLAREL.OblaRo.CSLib.COCObject Object = null;
            RENLAREL.OblaRo.CSLib.COCCommandParameters Parameters = null;

            try
            {
                // A single placeholder object carries the data type and media type that the import
                // command acts on.
                Objects = new RENLAREL.OblaRo.CSLib.COCObjects();
                Object = new RENLAREL.OblaRo.CSLib.COCObject();
                Objects.Add(Object);
                Parameters = new RENLAREL.OblaRo.CSLib.COCCommandParameters();
                // Report generation on completion is turned off for every import kind.
                Parameters.Add(RENLAREL.OblaRo.CSLib.EOCCommandParameters.GenerateReportOnCommandCompletion, false);
                switch (eCommand)
                {
                    // The five presentation and depo-run imports share the SourceFile and Video
                    // settings and differ only in the EImportTypes value stored under
                    // RequestedMediaBarVisibilityFlags; the final else therefore covers
                    // ImportXMLPresentations.
                    case EAppCommands.ImportAsciiPresentations:
                    case EAppCommands.ImportXMLPresentations:
                    case EAppCommands.ImportAsciiDepoRuns:
                    case EAppCommands.ImportXMLDepoRuns:
                    case EAppCommands.ImportTextMapDepoRuns:
                        Object.DataType = RENLAREL.OblaRo.CSLib.EOCDataTypes.SourceFile;
                        Object.MediaType = RENLAREL.OblaRo.CSLib.EOCMediaTypes.Video;
                        if (eCommand == EAppCommands.ImportAsciiDepoRuns)
                        {
                            Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                                (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.AsciiDepoTranscript));
                        }
                        else if (eCommand == EAppCommands.ImportXMLDepoRuns)
                        {
                            Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                                (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.XMLDepoTranscript));
                        }
                        else if (eCommand == EAppCommands.ImportTextMapDepoRuns)
                        {
                            Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                                (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.TextMapDepoTranscript));
                        }
                        else if (eCommand == EAppCommands.ImportAsciiPresentations)
                        {
                            Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                                (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.AsciiPresentation));
                        }
                        else
                        {
                            Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                                (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.XMLPresentation));
                        }
                        break;
                    case EAppCommands.ImportAsciiNotebooks:
                    case EAppCommands.ImportXMLNotebooks:
                        // Notebook imports use the Notebook data type with all media types, again
                        // separated by the EImportTypes value.
                        Object.DataType = RENLAREL.OblaRo.CSLib.EOCDataTypes.Notebook;
                        Object.MediaType = RENLAREL.OblaRo.CSLib.EOCMediaTypes.All;
                        if (eCommand == EAppCommands.ImportAsciiNotebooks)
                        {
                            Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                                (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.AsciiNotebook));
                        }
                        else
                        {
                            Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                                (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.XMLNotebook));
                        }
                        break;
                    case EAppCommands.ImportAsciiNames:
                        Object.DataType = RENLAREL.OblaRo.CSLib.EOCDataTypes.SourceFile;
                        Object.MediaType = RENLAREL.OblaRo.CSLib.EOCMediaTypes.Video;
                        Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                            (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.AsciiNames));
                        break;
                    case EAppCommands.ImportAsciiBates:
                        Object.DataType = RENLAREL.OblaRo.CSLib.EOCDataTypes.SourceFile;
                        Object.MediaType = RENLAREL.OblaRo.CSLib.EOCMediaTypes.Video;
                        Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.RequestedMediaBarVisibilityFlags,
                            (int)RENLAREL.OblaRo.CSLib.COCLexiParser.EImportTypes.AsciiBates));
                        break;
                }
                // Every import is issued as a GetCaseFolder command with view index 0 and handed
                // to OnCmdImport; an eCommand not listed above gets a default object and only the
                // report parameter.
                Cmd = new RENLAREL.OblaRo.CSLib.COCCommandArgs(
                    RENLAREL.OblaRo.CSLib.EOCCommands.GetCaseFolder,
                    0,
                    Objects,
                    Parameters);
                if (Cmd != null)
                {
                    OnCmdImport(this, Cmd);
                }
            }
            catch (Exception ex)
            {
                // The error text includes the command value so the failing import kind can be
                // identified.
                m_sysEventTrigger.FireError(this, "FireImportCmd",
                    m_errFormatter.Message((int)EOCAppResCodes.FireImportCmdEx, eCommand), ex);
            }
        }

        /// <summary>Version Event Handler for XMLExplorer Control</summary>
        private void OnOcxPreferAxVersion(object sender, OCTextAx._DOCPreferEvents_AxVersionEvent e)
        {
            // Each version event appends one entry to m_aVersions, copying the name, numeric
            // parts, path and version strings the control reports.
            RENLAREL.OblaRo.CSLib.COCBaseVersion Version = new RENLAREL.OblaRo.CSLib.COCBaseVersion();
            Version.Title = e.bszName;
            Version.Major = e.verMajor;
            Version.Minor = e.verMinor;
            Version.Build = e.verBuild;
            Version.QEF = e.verQEF;
            Version.Location = e.bszPath;
            Version.Description = e.bszDescription;
            Version.Version = e.bszLongVer;
            Version.ShortVersion = e.bszShortVer;
            Version.BuildDate = e.bszBuildDate;
            m_aVersions.Add(Version);
        }

        /// <summary>Set View States</summary>
        private void SetViewStates()
        {
            // Nothing is done while the form is terminating or before the dock manager and its
            // panes exist.
            if (m_appDockManager != null && m_appDockManager.ControlPanes != null &&
                !m_bTerminating)
            {
                foreach (Infragistics.Win.UltraWinDock.DockableControlPane ControlPane in m_appDockManager.ControlPanes)
                {
                    SetViewState(ControlPane);
                }
            }
        }

        /// <summary>Set View State for an individual encapsulated control pane</summary>
        private void SetViewState(Infragistics.Win.UltraWinDock.DockableControlPane controlPane)
        {
            COCBaseView View = null;
            try
            {
                // Panes whose control is not a COCBaseView are skipped, and any exception from a
                // pane is ignored so the remaining panes are still processed.
                if ((View = (controlPane.Control as COCBaseView)) != null)
                {
                    //ensure that view is always on so that it gets resized properly
                    if (controlPane.IsSelectedTab || controlPane.DockedState == Infragistics.Win.UltraWinDock.DockedState.Docked)
                    {
                        // The selected tab and every docked pane count as visible, whatever their
                        // on-screen state.
                        View.PaneVisible = true;
                    }
                    else
                    {
                        // Other panes take their visibility from IsVisible on the hosted control.
                        View.PaneVisible = this.IsVisible(controlPane.Control);
                    }
                }
            }
            catch { }
        }

        /// <summary>Delayed On Load Event</summary>
        private void OnLoadComplete()
        {
            // nReply stays 0 until the splash screen reports a choice; ocSplashChoice receives the
            // chosen path.
            int nReply = 0;
            string ocSplashChoice = "";
            try
            {
                m_sysEventTrigger.FireElapsed(this, "OnLoadComplete", "Called");

                // InitElapsed restarts timing after each FireElapsed, so the next elapsed report
                // covers only the following phase.
                m_sysEventTrigger.InitElapsed();

                // The online settings worker starts before CheckLicense so its status wait runs
                // while the license loop is in progress.
                if (!m_bTerminating)
                {
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += new DoWorkEventHandler(CheckOnlineSettingsHandler);
                    worker.RunWorkerAsync();
                }

                // CheckLicense runs on this thread and returns only when the license is active or
                // the form is terminating.
                CheckLicense();

                if (m_appUpdatesManager != null && m_appUpdatesManager.CheckOnLoad && !m_bTerminating)
                {
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += new DoWorkEventHandler(CheckForUpdatesHandler);
                    worker.RunWorkerAsync();
                }

                m_sysEventTrigger.FireElapsed(this, "OnLoadComplete", "License Server Delegate Invoked");

                m_sysEventTrigger.InitElapsed();

                // The command line is processed first; if it opens a case, the checks below see
                // CxL1Records loaded and skip the MRU and splash steps.
                if (m_cmdLine != null)
                {
                    ProcessCommandLine(m_cmdLine);
                }
                // The most recent case is reopened only when no case is open, LoadLastCase is on,
                // the MRU list is not empty and its first folder still exists.
                if (m_caseDatabase.CxL1Records == null &&
                    m_appSettings.LoadLastCase && m_appSettings.MRU.Count > 0 &&
                    Directory.Exists(m_appSettings.MRU[0].ToString()))
                {
                    OnAppOpenCase(m_appSettings.MRU[0].ToString(), false, false, true);
                }

                if (m_caseDatabase.CxL1Records == null)
                {
                    // The splash screen is polled every 100 ms, pumping messages with DoEvents so
                    // it stays responsive, until it returns a nonzero reply or termination begins.
                    while (nReply == 0)
                    {
                        nReply = CheckSplashScreen(ref ocSplashChoice);
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(100);
                        if (m_bTerminating) { break; }
                    }
                    CloseSplashScreen();
                    if (!m_bTerminating)
                    {
                        // Reply 2 calls OnAppOpenCase with an empty path and the second flag true;
                        // any other nonzero reply opens the path returned in ocSplashChoice.
                        if (nReply == 2)
                        {
                            OnAppOpenCase("", true, false, false);
                        }
                        else
                        {
                            OnAppOpenCase(ocSplashChoice, false, false, true);
                        }
                    }
                }
                else
                {
                    CloseSplashScreen();
                }
            }
            catch (Exception ex)
            {
                m_sysEventTrigger.FireDiagnostic(this, "OnLoadComplete", ex);
            }

            // These two steps run even after an exception in the try block, so the main menu is
            // always re-enabled.
            m_bIgnoreDesktopVisible = false;
            SetMainMenuEnabled(true);
        }

        /// <summary>Get the OblaRo Updates Installer Version</summary>
        private COCAppVersion GetUpdateInstallerVersion()
        {
            // The method returns null when no installer file is found, and as a side effect sets
            // m_strUpdatesInstallerFileSpec, which ExecuteUpdatesInstaller requires, so it must
            // run first.
            COCAppVersion IVersion = null;
            // Both dates default to the current time and are replaced only when a build number
            // above zero can be converted.
            DateTime StateLocal = DateTime.Now;
            DateTime StateOnline = DateTime.Now;

            string ocPathFileLocal = "";
            string ocPathFileOnline = "";
            string ocVersionLocal = "";
            string ocVersionOnline = "";

            long nPackedVersionLocal = 0;
            long nPackedVersionOnline = 0;
            int nBuildLocal = 0;
            int nBuildOnline = 0;

            //path and filename of local installer program
            ocPathFileLocal = m_strAppFolder;
            // A backslash is appended only to a non-empty folder that lacks one, and the file name
            // is added directly after it.
            if (ocPathFileLocal.Length > 0 && !ocPathFileLocal.EndsWith("\\"))
            {
                ocPathFileLocal += "\\";
            }
            ocPathFileLocal += COCAppForm.APP_UPDATES_INSTALLER_FILENAME;

            //get and pack version
            if (File.Exists(ocPathFileLocal))
            {
                ocVersionLocal = RENLAREL.OblaRo.CSLib.COCBaseVersion.GetVersion(ocPathFileLocal);
                nPackedVersionLocal = RENLAREL.OblaRo.CSLib.COCBaseVersion.GetPackedVersion(ocVersionLocal);
                nBuildLocal = RENLAREL.OblaRo.CSLib.COCBaseVersion.GetBuild(ocVersionLocal);
                if (nBuildLocal > 0)
                {
                    RENLAREL.OblaRo.CSLib.COCBaseVersion.GetBuildAsDate(nBuildLocal, ref StateLocal);
                }
            }

            //path and filename of online installer program
            ocPathFileOnline = m_strAppFolder;
            if (ocPathFileOnline.Length > 0 && !ocPathFileOnline.EndsWith("\\"))
            {
                ocPathFileOnline += "\\";
            }
            // The online copy lives at the app folder plus the online updates folder constant plus
            // the installer file name, concatenated with no separator added between them.
            ocPathFileOnline += COCAppForm.APP_ONLINE_UPDATES_FOLDER;
            ocPathFileOnline += COCAppForm.APP_UPDATES_INSTALLER_FILENAME;

            //get and pack version
            if (File.Exists(ocPathFileOnline))
            {
                ocVersionOnline = RENLAREL.OblaRo.CSLib.COCBaseVersion.GetVersion(ocPathFileOnline);
                nPackedVersionOnline = RENLAREL.OblaRo.CSLib.COCBaseVersion.GetPackedVersion(ocVersionOnline);
                nBuildOnline = RENLAREL.OblaRo.CSLib.COCBaseVersion.GetBuild(ocVersionOnline);
                if (nBuildOnline > 0)
                {
                    RENLAREL.OblaRo.CSLib.COCBaseVersion.GetBuildAsDate(nBuildOnline, ref StateOnline);
                }
            }

            //compare versions and select installer to run
            if (nPackedVersionLocal > 0 && nPackedVersionOnline > 0)
            {
                if (nPackedVersionLocal == nPackedVersionOnline)
                {
                    if (nBuildLocal > 0 && nBuildOnline > 0)
                    {
                        m_strUpdatesInstallerFileSpec =
                            (StateLocal > StateOnline) ? ocPathFileLocal : ocPathFileOnline;
                    }
                    else
                    {
                        // When either build number is 0, the raw build numbers are compared and a
                        // tie again selects the online copy.
                        m_strUpdatesInstallerFileSpec =
                            (nBuildLocal > nBuildOnline) ? ocPathFileLocal : ocPathFileOnline;
                    }
                }
                else
                {
                    m_strUpdatesInstallerFileSpec =
                        (nPackedVersionLocal > nPackedVersionOnline) ? ocPathFileLocal : ocPathFileOnline;
                }
            }
            else if (nPackedVersionLocal > 0)
            {
                m_strUpdatesInstallerFileSpec = ocPathFileLocal;
            }
            else if (nPackedVersionOnline > 0)
            {
                m_strUpdatesInstallerFileSpec = ocPathFileOnline;
            }
            else
            {
                m_strUpdatesInstallerFileSpec = "";
            }

            //set version
            if (m_strUpdatesInstallerFileSpec.Length > 0)
            {
                IVersion = new COCAppVersion();
                IVersion.SetOCLocation(m_strUpdatesInstallerFileSpec);
                IVersion.Description = "OblaRo Updates Installer";
            }
            else
            {
                // An empty spec fires an error and leaves IVersion null.
                m_sysEventTrigger.FireError(this, "Check", "Unable to locate online updates installer");
            }

            return IVersion;
        }

        /// <summary>Execute the Online Updates Installer</summary>
        private bool ExecuteUpdatesInstaller()
        {
            string sInstallerFileLocal = "";
            Process IProcess = null;
            bool bReturn = false;

            //validate
            if (m_strUpdatesInstallerFileSpec.Length == 0)
            {
                return false;
            }
            if (!File.Exists(m_strUpdatesInstallerFileSpec))
            {
                return false;
            }

            //execute
            try
            {
                //copy updates installer (itself in case we are using the online version)
                //to a local folder for execution
                sInstallerFileLocal =
                    m_appUpdatesManager.GetLocalUpdatesFolder() + APP_UPDATES_INSTALLER_FILENAME;
                // The chosen installer is always copied, overwriting any earlier copy, and the
                // copy in the local updates folder is what gets started.
                File.Copy(m_strUpdatesInstallerFileSpec, sInstallerFileLocal, true);

                //process and launch
                IProcess = new Process();
                IProcess.StartInfo.FileName = sInstallerFileLocal;
                // The only argument is the install-updates file spec, wrapped in quotes so paths
                // with spaces stay one argument.
                IProcess.StartInfo.Arguments = " \"" + m_appUpdatesManager.GetInstallUpdatesFileSpec() + "\"";
                IProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                // Start returns once the process launches; the method does not wait for the
                // installer to finish.
                bReturn = IProcess.Start();
            }
            catch (Exception ex)
            {
                m_sysEventTrigger.FireError(this, "ExecuteUpdatesInstaller",
                    m_errFormatter.Message((int)EOCAppResCodes.ExecuteUpdatesInstallerEx, m_strUpdatesInstallerFileSpec), ex);
            }

            return bReturn;
        }

        /// <summary>Select and Add Presentations to the System Notebook</summary>
        private bool AddToLiveNotebook(RENLAREL.OblaRo.CSLib.COCObjects addObjects)
        {
            RENLAREL.OblaRo.CSLib.COCObject Object = null;
            RENLAREL.OblaRo.CSLib.COCCommandParameters Parameters = null;
            RENLAREL.OblaRo.CSLib.COCCommandArgs Args = null;
            // The result defaults to true, so no objects, a missing live notebook or a caught
            // exception all return true; only the command's own Successful flag can make it false.
            bool bReturn = true;

            //create a command to add the object and sub nodes
            try
            {
                if (addObjects != null && addObjects.Count > 0 &&
                    m_caseDatabase.CxLiveNotebook != null)
                {
                    // The command target wraps the live notebook record, and the records to add
                    // ride along as its SourceObjects.
                    Object = new RENLAREL.OblaRo.CSLib.COCObject(m_caseDatabase.CxLiveNotebook);
                    foreach (RENLAREL.OblaRo.CSLib.COCObject ISubObject in addObjects)
                    {
                        Object.SourceObjects.Add(ISubObject);
                    }
                    Parameters = new RENLAREL.OblaRo.CSLib.COCCommandParameters();
                    // SetEntitySelected false asks that the inserted entries not become the
                    // selection.
                    Parameters.Add(new RENLAREL.OblaRo.CSLib.COCCommandParameter(RENLAREL.OblaRo.CSLib.EOCCommandParameters.SetEntitySelected, false));
                    Args = new RENLAREL.OblaRo.CSLib.COCCommandArgs(
                        RENLAREL.OblaRo.CSLib.EOCCommands.InsertEntity,
                        (int)RENLAREL.OblaRo.CSLib.EOCAppViews.ViewNotebooks2,
                        Object,
                        Parameters);
                    OnCmdAdd(this, Args);
                    // OnCmdAdd runs synchronously, so Args.Successful already holds the command's
                    // outcome here.
                    bReturn = Args.Successful;
                }
            }
            catch (Exception ex)
            {
                m_sysEventTrigger.FireError(this, "AddToLiveNotebook",
                    m_errFormatter.Message((int)EOCAppResCodes.AddToLiveNotebookEx), ex);
            }

            return bReturn;
        }

        /// <summary>Return the Message Box's Window or this Form's IWin32Window Interface</summary>
        private System.Windows.Forms.IWin32Window GetMsgBoxWnd()
        {
            System.Windows.Forms.IWin32Window iParent = null;

            // The splash screen is used as owner only while it exists, is not disposed and is
            // visible, so dialogs raised during startup appear above it.
            if (m_appSplashScreen != null && !m_appSplashScreen.IsDisposed && m_appSplashScreen.Visible)
            {
                iParent = (System.Windows.Forms.IWin32Window)m_appSplashScreen; //use splash window as parent
            }
            else
            {
                iParent = (System.Windows.Forms.IWin32Window)this; //main app window as parent
            }
            return iParent;
        }

        #endregion Local Methods For COCAppForm Client

        #region Property Methods for COCAppForm Client

        /// <summary>accessor to return the Message Box's IWin32Window interface</summary>
        public System.Windows.Forms.IWin32Window MsgBoxWnd
        {
            // The owner is recomputed on every access, so it moves from the splash screen to the
            // main form once the splash closes.
            get { return GetMsgBoxWnd(); }
        }

        #endregion Property Methods for COCAppForm Client

    } //eop class
} //eop namespace
