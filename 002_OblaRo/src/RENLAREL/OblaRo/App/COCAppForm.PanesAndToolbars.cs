/*
 * Builds and looks up the docking panes that hold the application's views, and looks up toolbar
 * tools and toolbars. AddPane wraps a view control from m_appViews in a closed dockable pane,
 * keyed by the view's enum name from GetPaneKey. The GetPane overloads go from command to view,
 * from view to key, and then to m_appDockManager.PaneFromKey, so creation and lookup depend on
 * that same key. Tab text and captions come from two switches that fall back to the enum name.
 * Exceptions are reported through m_sysEventTrigger and the caller gets false or null, except in
 * GetUltraTool, which does not catch them.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Security.Permissions;
using RENLAREL.OblaRo.OblaRo;
using RENLAREL.OblaRo.CSLib;
using RENLAREL.OblaRo.DBase;


namespace RENLAREL.OblaRo.App
{
    public partial class COCAppForm : System.Windows.Forms.Form
    {
        #region App Dock Area Panes
        /// <summary>
        /// Puts the view's control in the dock area that already holds eAreaView's pane, or in the
        /// first dock area if that pane cannot be found. Returns false when the view control or the
        /// dock areas are missing, or when an exception is caught.
        /// </summary>
        private bool AddPane(EOCAppViews eAppView, EOCAppViews eAreaView)
        {
            Infragistics.Win.UltraWinDock.DockableControlPane appPane = null;
            Infragistics.Win.UltraWinDock.DockablePaneBase panePane = null;
            Infragistics.Win.UltraWinDock.DockAreaPane paneAreaPane = null;
            bool bAdded = false;

            try
            {
                // m_appViews is indexed by the enum's integer value, so each view's control must
                // sit at that position. At least one dock area must exist, because the first one
                // is the fallback.
                if ((m_appViews != null) && (m_appViews[(int)eAppView] != null) && (m_appDockManager.DockAreas != null) && (m_appDockManager.DockAreas.Count > 0))
                {
                    appPane = new Infragistics.Win.UltraWinDock.DockableControlPane(GetPaneKey(eAppView), GetAppViewTabText(eAppView), m_appViews[(int)eAppView]);
                    if (appPane != null)
                    {
                        appPane.Text = GetAppViewCaption(eAppView);
                        appPane.TextTab = GetAppViewTabText(eAppView);
                        // The pane is added closed, so the view is still hidden when AddPane
                        // returns.
                        appPane.Closed = true;
                        
                        // The area view is found through its key, so it must be added before the
                        // views grouped with it. For example, if Notebook2 is added with Notebook1
                        // as its area and Notebook1 is already in place, both share Notebook1's
                        // dock area; otherwise Notebook2 goes into the first dock area.
                        panePane = GetPane(eAreaView);
                        if(panePane != null)
                        {
                            paneAreaPane = panePane.DockAreaPane;
                        }
                        if(paneAreaPane == null)
                        {
                            paneAreaPane = m_appDockManager.DockAreas[0];
                        }

                        if ((paneAreaPane != null) && (paneAreaPane.Panes != null))
                        {
                            paneAreaPane.Panes.Add(appPane);
                        }
                        bAdded = true;
                    }
                }
            }
            catch (Exception err)
            {
                // The message includes both view names, and the method then returns false.
                m_sysEventTrigger.FireError(this, "AddPane", m_errFormatter.Message(5, eAppView.ToString(), eAreaView.ToString()), err);
            }
            return bAdded;
        }
        /// <summary>
        /// Returns null for any command that GetAppViewId leaves as NoAppView.
        /// </summary>
        private Infragistics.Win.UltraWinDock.DockablePaneBase GetPane(EAppCommands eCommand)
        {
            Infragistics.Win.UltraWinDock.DockablePaneBase pane = null;

            EOCAppViews eView = GetAppViewId(eCommand);
            if (eView != EOCAppViews.NoAppView)
            {
                pane = GetPane(eView);
            }

            return pane;
        }
        private Infragistics.Win.UltraWinDock.DockablePaneBase GetPane(EOCAppViews eAppView)
        {
            Infragistics.Win.UltraWinDock.DockablePaneBase appPane = null;

            // This is the same key that AddPane gives the pane, so it finds the pane AddPane
            // created for this view.
            string strKey = GetPaneKey(eAppView);
            if ((strKey != null) && (strKey.Length > 0))
            {
                appPane = GetPane(strKey);
            }
            return appPane;
        }
        private Infragistics.Win.UltraWinDock.DockablePaneBase GetPane(String strKey)
        {
            Infragistics.Win.UltraWinDock.DockablePaneBase appPane = null;

            if((m_appDockManager != null) && (strKey != null) && (strKey.Length > 0))
            {
                // The "as" cast gives null when the key names a pane that is not a
                // DockablePaneBase.
                appPane = m_appDockManager.PaneFromKey(strKey) as Infragistics.Win.UltraWinDock.DockablePaneBase;
            }
            return appPane;
        }
        /// <summary>
        /// Because the enum name is the key, renaming an EOCAppViews member changes the key for
        /// both creating and finding its pane.
        /// </summary>
        private string GetPaneKey(EOCAppViews eAppView)
        {
            string strKey = eAppView.ToString();
            return strKey;
        }
        /// <summary>
        /// Only the first control pane is checked. The views count as locked only when that pane's
        /// AllowDragging is explicitly False; True, Default or an empty pane list all give false.
        /// </summary>
        private bool GetViewsLockedState()
        {
            bool bIsLocked = false;

            if( (m_appDockManager.ControlPanes != null) &&
                (m_appDockManager.ControlPanes.Count > 0) &&
                (m_appDockManager.ControlPanes[0].Settings.AllowDragging == Infragistics.Win.DefaultableBoolean.False) )  
            {
                bIsLocked = true;
            }

            return bIsLocked;
        }
        /// <summary>
        /// Gives the short tab label. It differs from the caption only for TranscriptView
        /// ("Transcripts" versus "Transcript Viewer"). Views not listed fall back to the enum name,
        /// so NoAppView gives "NoAppView".
        /// </summary>
        private string GetAppViewTabText(EOCAppViews eAppView)
        {
            switch (eAppView)
            {
                case EOCAppViews.MediaBar :
                    return "Media Bar";

                case EOCAppViews.ViewerView :
                    return "Viewer";

                case EOCAppViews.FileExplorer :
                    return "Files";

                case EOCAppViews.TranscriptView :
                    return "Transcripts";

                case EOCAppViews.VideoEditView :
                    return "Video Editor";

                case EOCAppViews.Notebook1 :
                    return "Notebook 1";

                case EOCAppViews.Notebook2 :
                    return "Notebook 2";

                case EOCAppViews.PropertiesView :
                    return "Properties";

                case EOCAppViews.VersionView:
                    return "Versions";

                case EOCAppViews.ErrorsView:
                    return "Errors";

                case EOCAppViews.DiagnosticsView:
                    return "Diagnostics";

                default :
                    break;
            }
            return eAppView.ToString();
        }
        /// <summary>
        /// Gives the pane caption that AddPane assigns to Text. It follows the same fallback to the
        /// enum name as the tab text.
        /// </summary>
        private string GetAppViewCaption(EOCAppViews eAppView)
        {
            switch (eAppView)
            {
                case EOCAppViews.MediaBar:
                    return "Media Bar";

                case EOCAppViews.ViewerView:
                    return "Viewer";

                case EOCAppViews.FileExplorer:
                    return "Files";

                case EOCAppViews.TranscriptView:
                    return "Transcript Viewer";

                case EOCAppViews.VideoEditView:
                    return "Video Editor";

                case EOCAppViews.Notebook1:
                    return "Notebook 1";

                case EOCAppViews.Notebook2:
                    return "Notebook 2";

                case EOCAppViews.PropertiesView:
                    return "Properties";

                case EOCAppViews.VersionView:
                    return "Versions";

                case EOCAppViews.ErrorsView:
                    return "Errors";

                case EOCAppViews.DiagnosticsView:
                    return "Diagnostics";

                default:
                    break;
            }
            return eAppView.ToString();
        }
        /// <summary>
        /// Maps each Show command to the view it opens. Any command without a case keeps NoAppView,
        /// which GetPane(EAppCommands) treats as having no pane.
        /// </summary>
        private EOCAppViews GetAppViewId(EAppCommands eCommand)
        {
            EOCAppViews eView = (EOCAppViews)EOCAppViews.NoAppView;
            switch (eCommand)
            {
                case EAppCommands.ShowFileExplorer :
                    eView = EOCAppViews.FileExplorer;
                    break;

                case EAppCommands.ShowMediaBar :
                    eView = EOCAppViews.MediaBar;
                    break;

                case EAppCommands.ShowNotebooks1 :
                    eView = EOCAppViews.Notebook1;
                    break;

                case EAppCommands.ShowNotebooks2 :
                    eView = EOCAppViews.Notebook2;
                    break;

                case EAppCommands.ShowViewer :
                    eView = EOCAppViews.ViewerView;
                    break;

                case EAppCommands.ShowProperties :
                    eView = EOCAppViews.PropertiesView;
                    break;

                case EAppCommands.ShowTranscripts :
                    eView = EOCAppViews.TranscriptView;
                    break;

                case EAppCommands.ShowVideo :
                    eView = EOCAppViews.VideoEditView;
                    break;

                case EAppCommands.ShowErrors :
                    eView = EOCAppViews.ErrorsView;
                    break;

                case EAppCommands.ShowVersions:
                    eView = EOCAppViews.VersionView;
                    break;

                case EAppCommands.ShowDiagnostics:
                    eView = EOCAppViews.DiagnosticsView;
                    break;
            }
            return eView;
        }
        /// <summary>
        /// Returns null when no pane is active, the pane has no control, or the pane is not
        /// visible. If the active control is not a COCBaseView, the cast throws; that is caught,
        /// sent out as a diagnostic, and null is returned.
        /// </summary>
        private Base.Views.COCBaseView GetActiveView()
        {
            Base.Views.COCBaseView cview = null;

            try
            {
                if (m_appDockManager != null)
                {
                    if ((m_appDockManager.ActivePane != null) &&
                        (m_appDockManager.ActivePane.Control != null) &&
                         m_appDockManager.ActivePane.IsVisible)
                    {
                        cview = (Base.Views.COCBaseView)m_appDockManager.ActivePane.Control;
                    }
                }
            }
            catch (Exception err)
            {
                m_sysEventTrigger.FireDiagnostic(this, "GetActiveView", "Ex: " + err.ToString());
            }
            return cview;
        }
        #endregion

        #region App Toolbars and Tools
        /// <summary>
        /// Looks the tool up in the Tools collection by key. Nothing is caught here, so whatever
        /// the indexer does with an unknown key reaches the caller. The result is null only when
        /// m_appToolbarManager is null.
        /// </summary>
        private Infragistics.Win.UltraWinToolbars.ToolBase GetUltraTool(String strKey)
        {
            Infragistics.Win.UltraWinToolbars.ToolBase tool = null;
            if (m_appToolbarManager != null)
            {
                tool = (Infragistics.Win.UltraWinToolbars.ToolBase)this.m_appToolbarManager.Tools[strKey];
            }
            return tool;
            
        }
        /// <summary>
        /// The tool key must match the command's enum name; for example, EAppCommands.ShowViewer
        /// looks up "ShowViewer".
        /// </summary>
        private Infragistics.Win.UltraWinToolbars.ToolBase GetUltraTool(EAppCommands eCommand)
        {
            return GetUltraTool(eCommand.ToString());
        }
        /// <summary>
        /// Marked virtual so a derived form can supply its own toolbars. Any lookup or cast failure
        /// is reported with the key, and null is returned.
        /// </summary>
        protected virtual Infragistics.Win.UltraWinToolbars.UltraToolbar GetUltraToolbar(String strKey)
        {
            Infragistics.Win.UltraWinToolbars.UltraToolbar tbar = null;
            try
            {
                if (m_appToolbarManager != null)
                {
                    tbar = (Infragistics.Win.UltraWinToolbars.UltraToolbar)this.m_appToolbarManager.Toolbars[strKey];
                }
            }
            catch (Exception err)
            {
                m_sysEventTrigger.FireError(this, "GetUltraToolbar", m_errFormatter.Message(EF_GET_ULTRA_TOOLBAR_EX, strKey), err);
            }
            return tbar;
        }
        #endregion
    }
}
