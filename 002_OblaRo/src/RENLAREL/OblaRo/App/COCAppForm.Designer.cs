using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RENLAREL.OblaRo.Controls;

namespace RENLAREL.OblaRo.App
{
	/// <summary>
	/// Summary description for COCAppForm.
	/// </summary>
	public partial class COCAppForm : System.Windows.Forms.Form
	{
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.UltraToolbar ultraToolbar1 = new Infragistics.Win.UltraWinToolbars.UltraToolbar(APP_ULTRA_KEY_MENU_BAR);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool1 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_FILE_MENU);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool2 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_EDIT_MENU);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool3 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_VIEW_MENU);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool4 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_HELP_MENU);
            Infragistics.Win.UltraWinToolbars.LabelTool labelTool1 = new Infragistics.Win.UltraWinToolbars.LabelTool(APP_ULTRA_KEY_SPRING_SPACER);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool1 = new Infragistics.Win.UltraWinToolbars.ButtonTool("BackgroundQueue");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool2 = new Infragistics.Win.UltraWinToolbars.ButtonTool(APP_ULTRA_KEY_BACKGROUND_QUEUE_ERRORS);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool3 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ShowWorkspaceBar");
            Infragistics.Win.UltraWinToolbars.UltraToolbar ultraToolbar2 = new Infragistics.Win.UltraWinToolbars.UltraToolbar(APP_ULTRA_KEY_WORKSPACE_BAR);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool5 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_FILE_MENU);
            Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool4 = new Infragistics.Win.UltraWinToolbars.ButtonTool("NewCase");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool5 = new Infragistics.Win.UltraWinToolbars.ButtonTool("OpenCase");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool6 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Print");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool6 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_IMPORT_MENU);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool7 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_EXPORT_MENU);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool7 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent1");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool8 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent2");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool9 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent3");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool10 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent4");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool11 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent5");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool12 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Exit");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool13 = new Infragistics.Win.UltraWinToolbars.ButtonTool("NewCase");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool14 = new Infragistics.Win.UltraWinToolbars.ButtonTool("OpenCase");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool15 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Exit");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool8 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_VIEW_MENU);
            Infragistics.Win.Appearance appearance4 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool1 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowFileExplorer", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool2 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowMediaBar", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool3 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowProperties", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool4 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowViewer", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool5 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowVideo", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool6 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowTranscripts", "");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool9 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_VIEW_NOTEBOOKS_MENU);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool10 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_VIEW_OTHERS_MENU);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool16 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ShowAll");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool17 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ReloadDatabase");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool7 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("LockPanes", "");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool18 = new Infragistics.Win.UltraWinToolbars.ButtonTool(APP_ULTRA_KEY_SAVE_WORKSPACE_TOOL);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool11 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool("WorkspaceMenu");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool19 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ShowAll");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool12 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_HELP_MENU);
            Infragistics.Win.Appearance appearance5 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool20 = new Infragistics.Win.UltraWinToolbars.ButtonTool("AboutBox");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool21 = new Infragistics.Win.UltraWinToolbars.ButtonTool("HelpCenter");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool22 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ContactOblaRo");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool23 = new Infragistics.Win.UltraWinToolbars.ButtonTool("HelpLiveKeyboard");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool24 = new Infragistics.Win.UltraWinToolbars.ButtonTool("InstallUpdates");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool25 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ReleaseLicense");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool26 = new Infragistics.Win.UltraWinToolbars.ButtonTool("AboutBox");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool8 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowFileExplorer", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool9 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowNotebooks1", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool10 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowViewer", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool11 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowProperties", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool12 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowTranscripts", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool13 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowVideo", "");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool13 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_VIEW_OTHERS_MENU);
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool14 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowVersions", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool15 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowErrors", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool16 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowDiagnostics", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool17 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowErrors", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool18 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowDiagnostics", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool19 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowVersions", "");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool27 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent1");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool28 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent2");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool29 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent3");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool30 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent4");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool31 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Recent5");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool32 = new Infragistics.Win.UltraWinToolbars.ButtonTool(APP_ULTRA_KEY_SAVE_WORKSPACE_TOOL);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool33 = new Infragistics.Win.UltraWinToolbars.ButtonTool(APP_ULTRA_KEY_FIND_WORKSPACE_TOOL);
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool14 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_TOOLS_MENU);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool34 = new Infragistics.Win.UltraWinToolbars.ButtonTool("SetPreferences");
            Infragistics.Win.UltraWinToolbars.TextBoxTool textBoxTool1 = new Infragistics.Win.UltraWinToolbars.TextBoxTool("LoadBarcode");
            Infragistics.Win.Appearance appearance6 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.LabelTool labelTool2 = new Infragistics.Win.UltraWinToolbars.LabelTool(APP_ULTRA_KEY_FIXED_SPACER);
            Infragistics.Win.UltraWinToolbars.LabelTool labelTool3 = new Infragistics.Win.UltraWinToolbars.LabelTool("LoadBarcodeLabel");
            Infragistics.Win.UltraWinToolbars.LabelTool labelTool4 = new Infragistics.Win.UltraWinToolbars.LabelTool(APP_ULTRA_KEY_SPRING_SPACER);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool35 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ReloadDatabase");
            Infragistics.Win.Appearance appearance7 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool15 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_EDIT_MENU);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool36 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Copy");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool37 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Paste");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool38 = new Infragistics.Win.UltraWinToolbars.ButtonTool("SetPreferences");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool20 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("LockPanes", "");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool39 = new Infragistics.Win.UltraWinToolbars.ButtonTool("SetPreferences");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool40 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Debug1");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool41 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Debug2");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool16 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool("DebugMenu");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool42 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Debug1");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool43 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Debug2");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool21 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowNotebooks2", "");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool17 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_VIEW_NOTEBOOKS_MENU);
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool22 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowNotebooks1", "");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool23 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowNotebooks2", "");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool18 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_IMPORT_MENU);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool44 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiDepoRuns");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool45 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportXMLDepoRuns");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool46 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportTextMapDepoRuns");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool47 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiPresentations");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool48 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportXMLPresentations");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool49 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiNotebooks");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool50 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportXMLNotebooks");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool51 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiBates");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool52 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiNames");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool53 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportLiveTreatments");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool19 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_EXPORT_MENU);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool54 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ExportExhibitList");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool55 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ExportExhibitList");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool56 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportLiveTreatments");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool57 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Print");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool58 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiPresentations");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool59 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiNotebooks");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool60 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportXMLPresentations");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool61 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportXMLNotebooks");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool62 = new Infragistics.Win.UltraWinToolbars.ButtonTool("HelpCenter");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool63 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ContactOblaRo");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool20 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool("WorkspaceMenu");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool64 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace1");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool65 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace2");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool66 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace3");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool67 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace4");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool68 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace5");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool69 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace6");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool70 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace7");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool71 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace8");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool72 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace9");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool73 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace10");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool74 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace11");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool75 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace12");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool76 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace13");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool77 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace14");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool78 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace15");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool79 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace16");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool80 = new Infragistics.Win.UltraWinToolbars.ButtonTool(APP_ULTRA_KEY_FIND_WORKSPACE_TOOL);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool81 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace1");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool82 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace2");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool83 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace3");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool84 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace4");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool85 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace5");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool86 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace6");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool87 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace7");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool88 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace8");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool89 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace9");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool90 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace10");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool91 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace11");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool92 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace12");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool93 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace13");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool94 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace14");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool95 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace15");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool96 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Workspace16");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool97 = new Infragistics.Win.UltraWinToolbars.ButtonTool("HelpLiveKeyboard");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool98 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiNames");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool99 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiBates");
            Infragistics.Win.UltraWinToolbars.StateButtonTool stateButtonTool24 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("ShowMediaBar", "");
            Infragistics.Win.UltraWinToolbars.PopupMenuTool popupMenuTool21 = new Infragistics.Win.UltraWinToolbars.PopupMenuTool(APP_ULTRA_KEY_CUSTOM_WORKSPACE_MENU);
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool100 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ShowWorkspaceBar");
            Infragistics.Win.Appearance appearance8 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance9 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool101 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportAsciiDepoRuns");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool102 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportXMLDepoRuns");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool103 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ImportTextMapDepoRuns");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool104 = new Infragistics.Win.UltraWinToolbars.ButtonTool(APP_ULTRA_KEY_GO_LIVE_TOOL);
            Infragistics.Win.Appearance appearance10 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance11 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool105 = new Infragistics.Win.UltraWinToolbars.ButtonTool("InstallUpdates");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool106 = new Infragistics.Win.UltraWinToolbars.ButtonTool("ReleaseLicense");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool107 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Copy");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool108 = new Infragistics.Win.UltraWinToolbars.ButtonTool("Paste");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool109 = new Infragistics.Win.UltraWinToolbars.ButtonTool("BackgroundQueue");
            Infragistics.Win.Appearance appearance12 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool110 = new Infragistics.Win.UltraWinToolbars.ButtonTool(APP_ULTRA_KEY_BACKGROUND_QUEUE_ERRORS);
            Infragistics.Win.Appearance appearance13 = new Infragistics.Win.Appearance();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(COCAppForm));
            this.m_wndVideoEditor = new RENLAREL.OblaRo.Views.CVVideoEditor();
            this.m_wndVersions = new RENLAREL.OblaRo.Views.CVSysMessages();
            this.m_wndProperties = new RENLAREL.OblaRo.Views.CVProperties();
            this.m_wndErrors = new RENLAREL.OblaRo.Views.CVSysMessages();
            this.m_wndDiagnostics = new RENLAREL.OblaRo.Views.CVSysMessages();
            this.m_wndMediaBar = new RENLAREL.OblaRo.Views.CVMediaBar();
            this.m_ctrlNotebooks1 = new RENLAREL.OblaRo.Views.CVNotebookTree();
            this.m_ctrlNotebooks2 = new RENLAREL.OblaRo.Views.CVNotebookTree();
            this.m_wndTranscripts = new RENLAREL.OblaRo.Views.CVTranscript();
            this.m_wndMediaViewer = new RENLAREL.OblaRo.Views.CVMultimedia();
            this.m_wndFileExplorer = new RENLAREL.OblaRo.Views.CVFileExplorer();
            this.m_appDockManager = new Infragistics.Win.UltraWinDock.UltraDockManager(this.components);
            this.m_ctrlUnpinnedTabAreaLeft = new Infragistics.Win.UltraWinDock.UnpinnedTabArea();
            this.m_ctrlUnpinnedTabAreaRight = new Infragistics.Win.UltraWinDock.UnpinnedTabArea();
            this.m_ctrlUnpinnedTabAreaTop = new Infragistics.Win.UltraWinDock.UnpinnedTabArea();
            this.m_ctrlUnpinnedTabAreaBottom = new Infragistics.Win.UltraWinDock.UnpinnedTabArea();
            this.m_ctrlAutoHideManager = new Infragistics.Win.UltraWinDock.AutoHideControl();
            this.m_ctrlToolbarDockAreaTop = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.m_appToolbarManager = new Infragistics.Win.UltraWinToolbars.UltraToolbarsManager(this.components);
            this.m_toolbarImages = new System.Windows.Forms.ImageList(this.components);
            this.m_ctrlToolbarDockAreaBottom = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.m_ctrlToolbarDockAreaLeft = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.m_ctrlToolbarDockAreaRight = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.m_ocxPreferences = new AxOC_PREFERLib.AxOCPrefer();
            this.m_ocxLink = new RENLAREL.OblaRo.OCX.COcxLink();
            this.m_ocxVideo = new RENLAREL.OblaRo.OCX.COcxVideo();
            this.m_ctrlAppStylist = new Infragistics.Win.AppStyling.Runtime.AppStylistRuntime(this.components);
            ((ISupportInitialize)this.m_appDockManager).BeginInit();
            ((ISupportInitialize)this.m_appToolbarManager).BeginInit();
            ((ISupportInitialize)this.m_ocxPreferences).BeginInit();
            base.SuspendLayout();
            this.m_wndVideoEditor.AllowDrop = true;
            this.m_wndVideoEditor.AppClipboard = null;
            this.m_wndVideoEditor.AppSettings = null;
            this.m_wndVideoEditor.AppViewId = 0;
            this.m_wndVideoEditor.AsyncCmdArgs = null;
            this.m_wndVideoEditor.CaseSettings = null;
            this.m_wndVideoEditor.ChildViewId = -1;
            this.m_wndVideoEditor.Database = null;
            this.m_wndVideoEditor.ForeColor = SystemColors.ControlText;
            this.m_wndVideoEditor.LocalSettings = null;
            this.m_wndVideoEditor.Location = new Point(0x3a4, 0x34);
            this.m_wndVideoEditor.MediaTypes = null;
            this.m_wndVideoEditor.Name = "m_wndVideoEditor";
            this.m_wndVideoEditor.PaneName = "OblaRoVideoEditor";
            this.m_wndVideoEditor.PaneVisible = false;
            this.m_wndVideoEditor.RegisterSettings = null;
            this.m_wndVideoEditor.Size = new Size(0xff, 0x1ac);
            this.m_wndVideoEditor.SourceTypes = null;
            this.m_wndVideoEditor.TabIndex = 0x18;
            this.m_wndVersions.AddTop = false;
            this.m_wndVersions.AppClipboard = null;
            this.m_wndVersions.AppSettings = null;
            this.m_wndVersions.AppViewId = 0;
            this.m_wndVersions.AsyncCmdArgs = null;
            this.m_wndVersions.CaseSettings = null;
            this.m_wndVersions.ChildViewId = -1;
            this.m_wndVersions.ClearOnDblClick = false;
            this.m_wndVersions.Database = null;
            this.m_wndVersions.Format = EOCSysMessageCtrlFormats.TEXTMAP_MESSAGES;
            this.m_wndVersions.LocalSettings = null;
            this.m_wndVersions.Location = new Point(0xed, 0x1e8);
            this.m_wndVersions.MaxRows = 0x40;
            this.m_wndVersions.MediaTypes = null;
            this.m_wndVersions.Name = "m_wndVersions";
            this.m_wndVersions.PaneName = "OblaRoVersionsViewer";
            this.m_wndVersions.PaneVisible = false;
            this.m_wndVersions.RegisterSettings = null;
            this.m_wndVersions.Size = new Size(0x102, 0x3e);
            this.m_wndVersions.SourceTypes = null;
            this.m_wndVersions.TabIndex = 0x12;
            this.m_wndProperties.AppClipboard = null;
            this.m_wndProperties.AppSettings = null;
            this.m_wndProperties.AppViewId = 0;
            this.m_wndProperties.AsyncCmdArgs = null;
            this.m_wndProperties.CaseSettings = null;
            this.m_wndProperties.ChildViewId = -1;
            this.m_wndProperties.Database = null;
            this.m_wndProperties.LocalSettings = null;
            this.m_wndProperties.Location = new Point(470, 52);
            this.m_wndProperties.MediaTypes = null;
            this.m_wndProperties.Name = "m_wndProperties";
            this.m_wndProperties.PaneName = "OblaRoPropertiesViewer";
            this.m_wndProperties.PaneVisible = false;
            this.m_wndProperties.RegisterSettings = null;
            this.m_wndProperties.Size = new Size(197, 212);
            this.m_wndProperties.SourceTypes = null;
            this.m_wndProperties.TabIndex = 20;
            this.m_wndErrors.AddTop = true;
            this.m_wndErrors.AppClipboard = null;
            this.m_wndErrors.AppSettings = null;
            this.m_wndErrors.AppViewId = 0;
            this.m_wndErrors.AsyncCmdArgs = null;
            this.m_wndErrors.CaseSettings = null;
            this.m_wndErrors.ChildViewId = -1;
            this.m_wndErrors.ClearOnDblClick = true;
            this.m_wndErrors.Database = null;
            this.m_wndErrors.Format = EOCSysMessageCtrlFormats.ERROR_MESSAGES;
            this.m_wndErrors.LocalSettings = null;
            this.m_wndErrors.Location = new Point(0, 486);
            this.m_wndErrors.MaxRows = 32;
            this.m_wndErrors.MediaTypes = null;
            this.m_wndErrors.Name = "m_wndErrors";
            this.m_wndErrors.PaneName = "Errors Pane";
            this.m_wndErrors.PaneVisible = false;
            this.m_wndErrors.RegisterSettings = null;
            this.m_wndErrors.Size = new Size(231, 62);
            this.m_wndErrors.SourceTypes = null;
            this.m_wndErrors.TabIndex = 15;
            this.m_wndDiagnostics.AddTop = true;
            this.m_wndDiagnostics.AppClipboard = null;
            this.m_wndDiagnostics.AppSettings = null;
            this.m_wndDiagnostics.AppViewId = 0;
            this.m_wndDiagnostics.AsyncCmdArgs = null;
            this.m_wndDiagnostics.CaseSettings = null;
            this.m_wndDiagnostics.ChildViewId = -1;
            this.m_wndDiagnostics.ClearOnDblClick = true;
            this.m_wndDiagnostics.Database = null;
            this.m_wndDiagnostics.Format = EOCSysMessageCtrlFormats.DIAGNOSTIC_MESSAGES;
            this.m_wndDiagnostics.LocalSettings = null;
            this.m_wndDiagnostics.Location = new Point(501, 486);
            this.m_wndDiagnostics.MaxRows = 64;
            this.m_wndDiagnostics.MediaTypes = null;
            this.m_wndDiagnostics.Name = "m_wndDiagnostics";
            this.m_wndDiagnostics.PaneName = "Diagnostics Pane";
            this.m_wndDiagnostics.PaneVisible = false;
            this.m_wndDiagnostics.RegisterSettings = null;
            this.m_wndDiagnostics.Size = new Size(220, 65);
            this.m_wndDiagnostics.SourceTypes = null;
            this.m_wndDiagnostics.TabIndex = 14;
            this.m_wndMediaBar.AppClipboard = null;
            this.m_wndMediaBar.AppSettings = null;
            this.m_wndMediaBar.AppViewId = 0;
            this.m_wndMediaBar.AsyncCmdArgs = null;
            this.m_wndMediaBar.CaseSettings = null;
            this.m_wndMediaBar.ChildViewId = -1;
            this.m_wndMediaBar.Database = null;
            this.m_wndMediaBar.LocalSettings = null;
            this.m_wndMediaBar.Location = new Point(0, 52);
            this.m_wndMediaBar.MediaTypes = null;
            this.m_wndMediaBar.Name = "m_wndMediaBar";
            this.m_wndMediaBar.PaneName = "OblaRoMediaBar";
            this.m_wndMediaBar.PaneVisible = false;
            this.m_wndMediaBar.RegisterSettings = null;
            this.m_wndMediaBar.Size = new Size(266, 428);
            this.m_wndMediaBar.SourceTypes = null;
            this.m_wndMediaBar.TabIndex = 36;
            this.m_ctrlNotebooks1.AllowDrop = true;
            this.m_ctrlNotebooks1.AppClipboard = null;
            this.m_ctrlNotebooks1.AppSettings = null;
            this.m_ctrlNotebooks1.AppViewId = 3;
            this.m_ctrlNotebooks1.AsyncCmdArgs = null;
            this.m_ctrlNotebooks1.BackColor = SystemColors.Window;
            this.m_ctrlNotebooks1.CaseSettings = null;
            this.m_ctrlNotebooks1.CheckBoxesEnabled = false;
            this.m_ctrlNotebooks1.ChildViewId = -1;
            this.m_ctrlNotebooks1.ContextMenuEnabled = true;
            this.m_ctrlNotebooks1.CxCaseRecord = null;
            this.m_ctrlNotebooks1.Database = null;
            this.m_ctrlNotebooks1.DragDropEnabled = true;
            this.m_ctrlNotebooks1.ForeColor = SystemColors.WindowText;
            this.m_ctrlNotebooks1.L1TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.MEDIA_ID;
            this.m_ctrlNotebooks1.L1Type = RENLAREL.OblaRo.CSLib.EOCMediaTypes.UNKNOWN;
            this.m_ctrlNotebooks1.L2TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.NAME;
            this.m_ctrlNotebooks1.L3TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.NAME;
            this.m_ctrlNotebooks1.L4TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.DESCRIPTION;
            this.m_ctrlNotebooks1.LocalSettings = null;
            this.m_ctrlNotebooks1.Location = new Point(271, 270);
            this.m_ctrlNotebooks1.MediaBar = null;
            this.m_ctrlNotebooks1.MediaBarDesktop = null;
            this.m_ctrlNotebooks1.MediaTypes = null;
            this.m_ctrlNotebooks1.Name = "m_ctrlNotebooks1";
            this.m_ctrlNotebooks1.PaneName = "Notebook 1";
            this.m_ctrlNotebooks1.PaneVisible = false;
            this.m_ctrlNotebooks1.PresentationType = RENLAREL.OblaRo.CSLib.EOCPresentationTypes.NOTEBOOK;
            this.m_ctrlNotebooks1.RegisterSettings = null;
            this.m_ctrlNotebooks1.Size = new Size(193, 212);
            this.m_ctrlNotebooks1.SourceTypes = null;
            this.m_ctrlNotebooks1.TabIndex = 12;
            this.m_ctrlNotebooks1.UltraBarsVisible = true;
            this.m_ctrlNotebooks1.UseCaseRecord = false;
            this.m_ctrlNotebooks2.AllowDrop = true;
            this.m_ctrlNotebooks2.AppClipboard = null;
            this.m_ctrlNotebooks2.AppSettings = null;
            this.m_ctrlNotebooks2.AppViewId = 3;
            this.m_ctrlNotebooks2.AsyncCmdArgs = null;
            this.m_ctrlNotebooks2.BackColor = SystemColors.Window;
            this.m_ctrlNotebooks2.CaseSettings = null;
            this.m_ctrlNotebooks2.CheckBoxesEnabled = false;
            this.m_ctrlNotebooks2.ChildViewId = -1;
            this.m_ctrlNotebooks2.ContextMenuEnabled = true;
            this.m_ctrlNotebooks2.CxCaseRecord = null;
            this.m_ctrlNotebooks2.Database = null;
            this.m_ctrlNotebooks2.DragDropEnabled = true;
            this.m_ctrlNotebooks2.ForeColor = SystemColors.WindowText;
            this.m_ctrlNotebooks2.L1TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.MEDIA_ID;
            this.m_ctrlNotebooks2.L1Type = RENLAREL.OblaRo.CSLib.EOCMediaTypes.UNKNOWN;
            this.m_ctrlNotebooks2.L2TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.NAME;
            this.m_ctrlNotebooks2.L3TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.NAME;
            this.m_ctrlNotebooks2.L4TextMode = RENLAREL.OblaRo.CSLib.EOCTextModes.DESCRIPTION;
            this.m_ctrlNotebooks2.LocalSettings = null;
            this.m_ctrlNotebooks2.Location = new Point(271, 52);
            this.m_ctrlNotebooks2.MediaBar = null;
            this.m_ctrlNotebooks2.MediaBarDesktop = null;
            this.m_ctrlNotebooks2.MediaTypes = null;
            this.m_ctrlNotebooks2.Name = "m_ctrlNotebooks2";
            this.m_ctrlNotebooks2.PaneName = "Notebook 2";
            this.m_ctrlNotebooks2.PaneVisible = false;
            this.m_ctrlNotebooks2.PresentationType = RENLAREL.OblaRo.CSLib.EOCPresentationTypes.NOTEBOOK;
            this.m_ctrlNotebooks2.RegisterSettings = null;
            this.m_ctrlNotebooks2.Size = new Size(193, 212);
            this.m_ctrlNotebooks2.SourceTypes = null;
            this.m_ctrlNotebooks2.TabIndex = 34;
            this.m_ctrlNotebooks2.UltraBarsVisible = true;
            this.m_ctrlNotebooks2.UseCaseRecord = false;
            this.m_wndTranscripts.AppClipboard = null;
            this.m_wndTranscripts.AppSettings = null;
            this.m_wndTranscripts.AppViewId = 0;
            this.m_wndTranscripts.AsyncCmdArgs = null;
            this.m_wndTranscripts.CaseSettings = null;
            this.m_wndTranscripts.ChildViewId = -1;
            this.m_wndTranscripts.Database = null;
            this.m_wndTranscripts.LocalSettings = null;
            this.m_wndTranscripts.Location = new Point(673, 271);
            this.m_wndTranscripts.MediaTypes = null;
            this.m_wndTranscripts.Name = "m_wndTranscripts";
            this.m_wndTranscripts.PaneName = "OblaRoTranscriptViewer";
            this.m_wndTranscripts.PaneVisible = false;
            this.m_wndTranscripts.RegisterSettings = null;
            this.m_wndTranscripts.Size = new Size(253, 209);
            this.m_wndTranscripts.SourceTypes = null;
            this.m_wndTranscripts.TabIndex = 23;
            this.m_wndMediaViewer.AppClipboard = null;
            this.m_wndMediaViewer.AppSettings = null;
            this.m_wndMediaViewer.AppViewId = 0;
            this.m_wndMediaViewer.AsyncCmdArgs = null;
            this.m_wndMediaViewer.CaseSettings = null;
            this.m_wndMediaViewer.ChildViewId = -1;
            this.m_wndMediaViewer.Database = null;
            this.m_wndMediaViewer.LocalSettings = null;
            this.m_wndMediaViewer.Location = new Point(673, 52);
            this.m_wndMediaViewer.MediaTypes = null;
            this.m_wndMediaViewer.Name = "m_wndMediaViewer";
            this.m_wndMediaViewer.PaneName = "OblaRoMediaViewer";
            this.m_wndMediaViewer.PaneVisible = false;
            this.m_wndMediaViewer.RegisterSettings = null;
            this.m_wndMediaViewer.Size = new Size(253, 213);
            this.m_wndMediaViewer.SourceTypes = null;
            this.m_wndMediaViewer.TabIndex = 21;
            this.m_wndFileExplorer.AppClipboard = null;
            this.m_wndFileExplorer.AppSettings = null;
            this.m_wndFileExplorer.AppViewId = 2;
            this.m_wndFileExplorer.AsyncCmdArgs = null;
            this.m_wndFileExplorer.BackColor = SystemColors.Control;
            this.m_wndFileExplorer.CaseSettings = null;
            this.m_wndFileExplorer.ChildViewId = -1;
            this.m_wndFileExplorer.Database = null;
            this.m_wndFileExplorer.ForeColor = SystemColors.WindowText;
            this.m_wndFileExplorer.LocalSettings = null;
            this.m_wndFileExplorer.Location = new Point(470, 271);
            this.m_wndFileExplorer.MediaTypes = null;
            this.m_wndFileExplorer.Name = "m_wndFileExplorer";
            this.m_wndFileExplorer.PaneName = "OblaRoFileExplorer";
            this.m_wndFileExplorer.PaneVisible = false;
            this.m_wndFileExplorer.RegisterSettings = null;
            this.m_wndFileExplorer.Size = new Size(197, 209);
            this.m_wndFileExplorer.SourceTypes = null;
            this.m_wndFileExplorer.TabIndex = 0;
            this.m_appDockManager.AnimationEnabled = false;
            this.m_appDockManager.AutoHideDelay = 1000;
            this.m_appDockManager.DefaultGroupSettings.TabLocation = Infragistics.Win.UltraWinDock.Location.Top;
            this.m_appDockManager.DefaultGroupSettings.TabStyle = Infragistics.Win.UltraWinTabs.TabStyle.VisualStudio2008;
            appearance1.FontData.BoldAsString = "True";
            this.m_appDockManager.DefaultPaneSettings.ActiveTabAppearance = appearance1;
            this.m_appDockManager.DefaultPaneSettings.AllowClose = Infragistics.Win.DefaultableBoolean.False;
            this.m_appDockManager.DefaultPaneSettings.AllowPin = Infragistics.Win.DefaultableBoolean.False;
            this.m_appDockManager.DefaultPaneSettings.BorderStylePane = Infragistics.Win.UIElementBorderStyle.Rounded1;
            this.m_appDockManager.DefaultPaneSettings.ShowCaption = Infragistics.Win.DefaultableBoolean.True;
            this.m_appDockManager.DragWindowStyle = Infragistics.Win.UltraWinDock.DragWindowStyle.Layered;
            this.m_appDockManager.HostControl = this;
            this.m_appDockManager.LayoutStyle = Infragistics.Win.UltraWinDock.DockAreaLayoutStyle.FillContainer;
            this.m_appDockManager.SettingsKey = "COCAppForm.m_appDockManager";
            this.m_appDockManager.ShowCloseButton = false;
            this.m_appDockManager.ShowMenuButton = Infragistics.Win.DefaultableBoolean.False;
            this.m_appDockManager.ShowPinButton = false;
            this.m_appDockManager.SplitterBarWidth = 3;
            this.m_appDockManager.WindowStyle = Infragistics.Win.UltraWinDock.WindowStyle.VisualStudio2008;
            this.m_appDockManager.AfterDockChange += new Infragistics.Win.UltraWinDock.PaneEventHandler(this.OnDMAfterDockChange);
            this.m_appDockManager.AfterPaneButtonClick += new Infragistics.Win.UltraWinDock.PaneButtonEventHandler(this.OnDMAfterPaneButtonClick);
            this.m_appDockManager.InitializePane += new Infragistics.Win.UltraWinDock.InitializePaneEventHandler(this.OnDMInitializePane);
            this.m_appDockManager.PaneActivate += new Infragistics.Win.UltraWinDock.ControlPaneEventHandler(this.OnDMPaneActivate);
            this.m_appDockManager.PaneDeactivate += new Infragistics.Win.UltraWinDock.ControlPaneEventHandler(this.OnDMPaneDeactivate);
            this.m_ctrlUnpinnedTabAreaLeft.Dock = DockStyle.Left;
            this.m_ctrlUnpinnedTabAreaLeft.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.m_ctrlUnpinnedTabAreaLeft.Location = new Point(0, 51);
            this.m_ctrlUnpinnedTabAreaLeft.Name = "m_ctrlUnpinnedTabAreaLeft";
            this.m_ctrlUnpinnedTabAreaLeft.Owner = this.m_appDockManager;
            this.m_ctrlUnpinnedTabAreaLeft.Size = new Size(0, 519);
            this.m_ctrlUnpinnedTabAreaLeft.TabIndex = 1;
            this.m_ctrlUnpinnedTabAreaRight.Dock = DockStyle.Right;
            this.m_ctrlUnpinnedTabAreaRight.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.m_ctrlUnpinnedTabAreaRight.Location = new Point(1243, 51);
            this.m_ctrlUnpinnedTabAreaRight.Name = "m_ctrlUnpinnedTabAreaRight";
            this.m_ctrlUnpinnedTabAreaRight.Owner = this.m_appDockManager;
            this.m_ctrlUnpinnedTabAreaRight.Size = new Size(0, 519);
            this.m_ctrlUnpinnedTabAreaRight.TabIndex = 2;
            this.m_ctrlUnpinnedTabAreaTop.Dock = DockStyle.Top;
            this.m_ctrlUnpinnedTabAreaTop.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.m_ctrlUnpinnedTabAreaTop.Location = new Point(0, 51);
            this.m_ctrlUnpinnedTabAreaTop.Name = "m_ctrlUnpinnedTabAreaTop";
            this.m_ctrlUnpinnedTabAreaTop.Owner = this.m_appDockManager;
            this.m_ctrlUnpinnedTabAreaTop.Size = new Size(1243, 0);
            this.m_ctrlUnpinnedTabAreaTop.TabIndex = 3;
            this.m_ctrlUnpinnedTabAreaBottom.Dock = DockStyle.Bottom;
            this.m_ctrlUnpinnedTabAreaBottom.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.m_ctrlUnpinnedTabAreaBottom.Location = new Point(0, 570);
            this.m_ctrlUnpinnedTabAreaBottom.Name = "m_ctrlUnpinnedTabAreaBottom";
            this.m_ctrlUnpinnedTabAreaBottom.Owner = this.m_appDockManager;
            this.m_ctrlUnpinnedTabAreaBottom.Size = new Size(1243, 0);
            this.m_ctrlUnpinnedTabAreaBottom.TabIndex = 4;
            this.m_ctrlAutoHideManager.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.m_ctrlAutoHideManager.Location = new Point(0, 0);
            this.m_ctrlAutoHideManager.Name = "m_ctrlAutoHideManager";
            this.m_ctrlAutoHideManager.Owner = this.m_appDockManager;
            this.m_ctrlAutoHideManager.Size = new Size(0, 0);
            this.m_ctrlAutoHideManager.TabIndex = 5;
            this.m_ctrlToolbarDockAreaTop.AccessibleRole = AccessibleRole.Grouping;
            this.m_ctrlToolbarDockAreaTop.BackColor = Color.FromArgb(191, 219, 255);
            this.m_ctrlToolbarDockAreaTop.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Top;
            this.m_ctrlToolbarDockAreaTop.ForeColor = SystemColors.ControlText;
            this.m_ctrlToolbarDockAreaTop.Location = new Point(0, 0);
            this.m_ctrlToolbarDockAreaTop.Name = "m_ctrlToolbarDockAreaTop";
            this.m_ctrlToolbarDockAreaTop.Size = new Size(1243, 46);
            this.m_ctrlToolbarDockAreaTop.ToolbarsManager = this.m_appToolbarManager;
            appearance2.AlphaLevel = ((short)(211));
            this.m_appToolbarManager.Appearance = appearance2;
            this.m_appToolbarManager.DesignerFlags = 1;
            this.m_appToolbarManager.DockWithinContainer = this;
            this.m_appToolbarManager.DockWithinContainerBaseType = typeof(System.Windows.Forms.Form);
            this.m_appToolbarManager.ImageListSmall = this.m_toolbarImages;
            this.m_appToolbarManager.SettingsKey = "COCAppForm.m_appToolbarManager";
            this.m_appToolbarManager.ShowFullMenusDelay = 500;
            this.m_appToolbarManager.Style = Infragistics.Win.UltraWinToolbars.ToolbarStyle.Office2007;
            ultraToolbar1.DockedColumn = 0;
            ultraToolbar1.DockedRow = 0;
            ultraToolbar1.IsMainMenuBar = true;
            ultraToolbar1.NonInheritedTools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            popupMenuTool1,
            popupMenuTool2,
            popupMenuTool3,
            popupMenuTool4,
            labelTool1,
            buttonTool1,
            buttonTool2,
            buttonTool3});
            ultraToolbar1.Settings.FillEntireRow = Infragistics.Win.DefaultableBoolean.True;
            ultraToolbar1.Text = "Main Menu";
            ultraToolbar2.DockedColumn = 0;
            ultraToolbar2.DockedRow = 1;
            ultraToolbar2.Settings.AllowCustomize = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar2.Settings.AllowDockBottom = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar2.Settings.AllowDockLeft = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar2.Settings.AllowDockRight = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar2.Settings.AllowDockTop = Infragistics.Win.DefaultableBoolean.True;
            ultraToolbar2.Settings.AllowFloating = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar2.Settings.AllowHiding = Infragistics.Win.DefaultableBoolean.False;
            ultraToolbar2.Settings.FillEntireRow = Infragistics.Win.DefaultableBoolean.True;
            ultraToolbar2.Settings.GrabHandleStyle = Infragistics.Win.UltraWinToolbars.GrabHandleStyle.None;
            ultraToolbar2.ShowInToolbarList = false;
            ultraToolbar2.Text = APP_ULTRA_KEY_WORKSPACE_BAR;
            this.m_appToolbarManager.Toolbars.AddRange(new Infragistics.Win.UltraWinToolbars.UltraToolbar[] {
            ultraToolbar1,
            ultraToolbar2});
            appearance3.FontData.Name = "Txt";
            appearance3.FontData.SizeInPoints = 16F;
            popupMenuTool5.Settings.SideStripAppearance = appearance3;
            popupMenuTool5.Settings.SideStripWidth = 24;
            popupMenuTool5.SharedPropsInternal.Caption = "&File";
            popupMenuTool5.SharedPropsInternal.Category = "File";
            buttonTool6.InstanceProps.IsFirstInGroup = true;
            popupMenuTool6.InstanceProps.IsFirstInGroup = true;
            buttonTool7.InstanceProps.IsFirstInGroup = true;
            buttonTool12.InstanceProps.IsFirstInGroup = true;
            popupMenuTool5.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool4,
            buttonTool5,
            buttonTool6,
            popupMenuTool6,
            popupMenuTool7,
            buttonTool7,
            buttonTool8,
            buttonTool9,
            buttonTool10,
            buttonTool11,
            buttonTool12});
            buttonTool13.SharedPropsInternal.Caption = "&New ...";
            buttonTool13.SharedPropsInternal.Category = "File";
            buttonTool13.SharedPropsInternal.Shortcut = Shortcut.CtrlN;
            buttonTool14.SharedPropsInternal.Caption = "&Open ...";
            buttonTool14.SharedPropsInternal.Category = "File";
            buttonTool14.SharedPropsInternal.Shortcut = Shortcut.CtrlO;
            buttonTool15.SharedPropsInternal.Caption = "E&xit";
            buttonTool15.SharedPropsInternal.Category = "File";
            buttonTool15.SharedPropsInternal.Shortcut = Shortcut.AltF4;
            appearance4.BackColor = Color.Transparent;
            popupMenuTool8.Settings.ToolAppearance = appearance4;
            popupMenuTool8.SharedPropsInternal.Caption = "&View";
            popupMenuTool8.SharedPropsInternal.Category = "View";
            stateButtonTool1.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool2.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool3.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool4.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool5.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool6.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            popupMenuTool9.InstanceProps.IsFirstInGroup = true;
            popupMenuTool10.InstanceProps.IsFirstInGroup = true;
            buttonTool16.InstanceProps.IsFirstInGroup = true;
            stateButtonTool7.InstanceProps.IsFirstInGroup = true;
            stateButtonTool7.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            buttonTool18.InstanceProps.IsFirstInGroup = true;
            popupMenuTool8.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            stateButtonTool1,
            stateButtonTool2,
            stateButtonTool3,
            stateButtonTool4,
            stateButtonTool5,
            stateButtonTool6,
            popupMenuTool9,
            popupMenuTool10,
            buttonTool16,
            buttonTool17,
            stateButtonTool7,
            buttonTool18,
            popupMenuTool11});
            buttonTool19.SharedPropsInternal.Caption = "Show &All";
            buttonTool19.SharedPropsInternal.Category = "View";
            appearance5.BackColor = Color.Transparent;
            popupMenuTool12.Settings.ToolAppearance = appearance5;
            popupMenuTool12.SharedPropsInternal.Caption = "&Help";
            popupMenuTool12.SharedPropsInternal.Category = "Help";
            buttonTool24.InstanceProps.IsFirstInGroup = true;
            popupMenuTool12.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool20,
            buttonTool21,
            buttonTool22,
            buttonTool23,
            buttonTool24,
            buttonTool25});
            buttonTool26.SharedPropsInternal.Caption = "&About ...";
            buttonTool26.SharedPropsInternal.Category = "Help";
            stateButtonTool8.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool8.SharedPropsInternal.Caption = "Add &Files";
            stateButtonTool8.SharedPropsInternal.Category = "View";
            stateButtonTool9.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool9.SharedPropsInternal.Caption = "&Notebook 1";
            stateButtonTool9.SharedPropsInternal.Category = "View";
            stateButtonTool10.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool10.SharedPropsInternal.Caption = "&Viewer";
            stateButtonTool10.SharedPropsInternal.Category = "View";
            stateButtonTool10.SharedPropsInternal.Shortcut = Shortcut.F8;
            stateButtonTool11.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool11.SharedPropsInternal.Caption = "&Properties";
            stateButtonTool11.SharedPropsInternal.Category = "View";
            stateButtonTool11.SharedPropsInternal.Shortcut = Shortcut.F4;
            stateButtonTool12.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool12.SharedPropsInternal.Caption = "Tra&nscript Viewer";
            stateButtonTool12.SharedPropsInternal.Category = "View";
            stateButtonTool13.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool13.SharedPropsInternal.Caption = "Video &Editor";
            stateButtonTool13.SharedPropsInternal.Category = "View";
            stateButtonTool13.SharedPropsInternal.Shortcut = Shortcut.F7;
            popupMenuTool13.SharedPropsInternal.Caption = "Others";
            popupMenuTool13.SharedPropsInternal.Category = "View";
            stateButtonTool14.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool15.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool16.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            popupMenuTool13.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            stateButtonTool14,
            stateButtonTool15,
            stateButtonTool16});
            stateButtonTool17.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool17.SharedPropsInternal.Caption = "Errors";
            stateButtonTool17.SharedPropsInternal.Category = "View";
            stateButtonTool18.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool18.SharedPropsInternal.Caption = "Diagnostics";
            stateButtonTool18.SharedPropsInternal.Category = "View";
            stateButtonTool19.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool19.SharedPropsInternal.Caption = "&Versions";
            stateButtonTool19.SharedPropsInternal.Category = "View";
            buttonTool27.SharedPropsInternal.Caption = "Recent1";
            buttonTool27.SharedPropsInternal.Category = "File";
            buttonTool27.SharedPropsInternal.Shortcut = Shortcut.CtrlL;
            buttonTool27.SharedPropsInternal.Visible = false;
            buttonTool28.SharedPropsInternal.Caption = "Recent2";
            buttonTool28.SharedPropsInternal.Category = "File";
            buttonTool28.SharedPropsInternal.Visible = false;
            buttonTool29.SharedPropsInternal.Caption = "Recent3";
            buttonTool29.SharedPropsInternal.Category = "File";
            buttonTool29.SharedPropsInternal.Visible = false;
            buttonTool30.SharedPropsInternal.Caption = "Recent4";
            buttonTool30.SharedPropsInternal.Category = "File";
            buttonTool30.SharedPropsInternal.Visible = false;
            buttonTool31.SharedPropsInternal.Caption = "Recent5";
            buttonTool31.SharedPropsInternal.Category = "File";
            buttonTool31.SharedPropsInternal.Visible = false;
            buttonTool32.SharedPropsInternal.Caption = "Save Workspace ...";
            buttonTool32.SharedPropsInternal.Category = "File";
            buttonTool33.SharedPropsInternal.Caption = "Open Workspace ...";
            buttonTool33.SharedPropsInternal.Category = "File";
            popupMenuTool14.SharedPropsInternal.Caption = "&Tools";
            popupMenuTool14.SharedPropsInternal.Category = "Tools";
            buttonTool34.InstanceProps.IsFirstInGroup = true;
            popupMenuTool14.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool34});
            appearance6.BackColorDisabled = SystemColors.Menu;
            textBoxTool1.EditAppearance = appearance6;
            textBoxTool1.SharedPropsInternal.Caption = "GoTo";
            textBoxTool1.SharedPropsInternal.ShowInCustomizer = false;
            textBoxTool1.SharedPropsInternal.Spring = true;
            textBoxTool1.SharedPropsInternal.ToolTipText = "Enter Media ID";
            labelTool2.SharedPropsInternal.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyAlways;
            labelTool3.SharedPropsInternal.Caption = "Go To:";
            labelTool3.SharedPropsInternal.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyAlways;
            labelTool3.SharedPropsInternal.ShowInCustomizer = false;
            labelTool3.SharedPropsInternal.ToolTipText = "Go to record";
            labelTool4.SharedPropsInternal.Spring = true;
            appearance7.Image = 28;
            buttonTool35.SharedPropsInternal.AppearancesSmall.Appearance = appearance7;
            buttonTool35.SharedPropsInternal.Caption = "&Refresh All";
            buttonTool35.SharedPropsInternal.Shortcut = Shortcut.F9;
            popupMenuTool15.SharedPropsInternal.Caption = "&Edit";
            buttonTool38.InstanceProps.IsFirstInGroup = true;
            popupMenuTool15.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool36,
            buttonTool37,
            buttonTool38});
            stateButtonTool20.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool20.SharedPropsInternal.Caption = "Lock Panes In Place";
            buttonTool39.SharedPropsInternal.Caption = "&Preferences ...";
            buttonTool40.SharedPropsInternal.Caption = "Debug 1";
            buttonTool41.SharedPropsInternal.Caption = "Debug 2";
            popupMenuTool16.SharedPropsInternal.Caption = "Debug";
            popupMenuTool16.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool42,
            buttonTool43});
            stateButtonTool21.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool21.SharedPropsInternal.Caption = "Notebook 2";
            stateButtonTool21.SharedPropsInternal.Category = "View";
            popupMenuTool17.SharedPropsInternal.Caption = "Notebooks";
            popupMenuTool17.SharedPropsInternal.Category = "View";
            stateButtonTool22.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool23.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            popupMenuTool17.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            stateButtonTool22,
            stateButtonTool23});
            popupMenuTool18.SharedPropsInternal.Caption = "Import";
            buttonTool47.InstanceProps.IsFirstInGroup = true;
            buttonTool49.InstanceProps.IsFirstInGroup = true;
            buttonTool51.InstanceProps.IsFirstInGroup = true;
            popupMenuTool18.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool44,
            buttonTool45,
            buttonTool46,
            buttonTool47,
            buttonTool48,
            buttonTool49,
            buttonTool50,
            buttonTool51,
            buttonTool52,
            buttonTool53});
            popupMenuTool19.SharedPropsInternal.Caption = "Export";
            popupMenuTool19.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool54});
            buttonTool55.SharedPropsInternal.Caption = "Export Exhibit List...";
            buttonTool56.SharedPropsInternal.Caption = "OblaRo Live Treatments";
            buttonTool57.SharedPropsInternal.Caption = "Print";
            buttonTool57.SharedPropsInternal.Shortcut = Shortcut.CtrlP;
            buttonTool58.SharedPropsInternal.Caption = "Presentations From Text Files(s) ...";
            buttonTool59.SharedPropsInternal.Caption = "Notebooks From Text Files(s) ...";
            buttonTool60.SharedPropsInternal.Caption = "Presentations From XML Files(s) ...";
            buttonTool61.SharedPropsInternal.Caption = "Notebooks From XML Files(s) ...";
            buttonTool62.SharedPropsInternal.Caption = "Online Help Center ...";
            buttonTool63.SharedPropsInternal.Caption = "Contact OblaRo ...";
            popupMenuTool20.SharedPropsInternal.Caption = "Load Workspace";
            buttonTool64.InstanceProps.IsFirstInGroup = true;
            buttonTool80.InstanceProps.IsFirstInGroup = true;
            popupMenuTool20.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool64,
            buttonTool65,
            buttonTool66,
            buttonTool67,
            buttonTool68,
            buttonTool69,
            buttonTool70,
            buttonTool71,
            buttonTool72,
            buttonTool73,
            buttonTool74,
            buttonTool75,
            buttonTool76,
            buttonTool77,
            buttonTool78,
            buttonTool79,
            buttonTool80});
            buttonTool81.SharedPropsInternal.Caption = "Workspace1";
            buttonTool82.SharedPropsInternal.Caption = "Workspace2";
            buttonTool83.SharedPropsInternal.Caption = "Workspace3";
            buttonTool84.SharedPropsInternal.Caption = "Workspace4";
            buttonTool85.SharedPropsInternal.Caption = "Workspace5";
            buttonTool86.SharedPropsInternal.Caption = "Workspace6";
            buttonTool87.SharedPropsInternal.Caption = "Workspace7";
            buttonTool88.SharedPropsInternal.Caption = "Workspace8";
            buttonTool89.SharedPropsInternal.Caption = "Workspace9";
            buttonTool90.SharedPropsInternal.Caption = "Workspace10";
            buttonTool91.SharedPropsInternal.Caption = "Workspace11";
            buttonTool92.SharedPropsInternal.Caption = "Workspace12";
            buttonTool93.SharedPropsInternal.Caption = "Workspace13";
            buttonTool94.SharedPropsInternal.Caption = "Workspace14";
            buttonTool95.SharedPropsInternal.Caption = "Workspace15";
            buttonTool96.SharedPropsInternal.Caption = "Workspace16";
            buttonTool97.SharedPropsInternal.Caption = "Keyboard Shortcuts ...";
            buttonTool98.SharedPropsInternal.Caption = "Names From Text Files(s) ...";
            buttonTool99.SharedPropsInternal.Caption = "Bates Numbers From Text Files(s) ...";
            stateButtonTool24.MenuDisplayStyle = Infragistics.Win.UltraWinToolbars.StateButtonMenuDisplayStyle.DisplayCheckmark;
            stateButtonTool24.SharedPropsInternal.Caption = "Media &Bar";
            stateButtonTool24.SharedPropsInternal.Category = "View";
            popupMenuTool21.Settings.ToolDisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyAlways;
            popupMenuTool21.SharedPropsInternal.Caption = "Custom";
            appearance8.Image = "hide_workspace_bar.png";
            buttonTool100.SharedPropsInternal.AppearancesSmall.Appearance = appearance8;
            appearance9.Image = "hide_workspace_bar.png";
            buttonTool100.SharedPropsInternal.AppearancesSmall.AppearanceOnMenu = appearance9;
            buttonTool100.SharedPropsInternal.Caption = "Show Workflow Ribbon";
            buttonTool100.SharedPropsInternal.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyInMenus;
            buttonTool101.SharedPropsInternal.Caption = "Designations From Text Files(s) ...";
            buttonTool102.SharedPropsInternal.Caption = "Designations From XML Files(s) ...";
            buttonTool103.SharedPropsInternal.Caption = "TextMap Annotations File ...";
            appearance10.Image = 2;
            buttonTool104.SharedPropsInternal.AppearancesSmall.Appearance = appearance10;
            appearance11.FontData.BoldAsString = "True";
            buttonTool104.SharedPropsInternal.AppearancesSmall.AppearanceOnToolbar = appearance11;
            buttonTool104.SharedPropsInternal.Caption = "Go LIVE";
            buttonTool104.SharedPropsInternal.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.ImageAndText;
            buttonTool104.SharedPropsInternal.Spring = true;
            buttonTool105.SharedPropsInternal.Caption = "Install Update ...";
            buttonTool106.SharedPropsInternal.Caption = "Release License";
            buttonTool107.SharedPropsInternal.Caption = "Copy";
            buttonTool107.SharedPropsInternal.Shortcut = Shortcut.CtrlC;
            buttonTool108.SharedPropsInternal.Caption = "Paste";
            buttonTool108.SharedPropsInternal.Shortcut = Shortcut.CtrlV;
            appearance12.FontData.Name = "Segoe UI";
            appearance12.ForeColor = Color.White;
            buttonTool109.SharedPropsInternal.AppearancesSmall.AppearanceOnToolbar = appearance12;
            buttonTool109.SharedPropsInternal.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyAlways;
            buttonTool109.SharedPropsInternal.Visible = false;
            appearance13.FontData.Name = "Segoe UI";
            appearance13.ForeColor = Color.LightPink;
            buttonTool110.SharedPropsInternal.AppearancesSmall.AppearanceOnToolbar = appearance13;
            buttonTool110.SharedPropsInternal.DisplayStyle = Infragistics.Win.UltraWinToolbars.ToolDisplayStyle.TextOnlyAlways;
            buttonTool110.SharedPropsInternal.Visible = false;
            this.m_appToolbarManager.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            popupMenuTool5,
            buttonTool13,
            buttonTool14,
            buttonTool15,
            popupMenuTool8,
            buttonTool19,
            popupMenuTool12,
            buttonTool26,
            stateButtonTool8,
            stateButtonTool9,
            stateButtonTool10,
            stateButtonTool11,
            stateButtonTool12,
            stateButtonTool13,
            popupMenuTool13,
            stateButtonTool17,
            stateButtonTool18,
            stateButtonTool19,
            buttonTool27,
            buttonTool28,
            buttonTool29,
            buttonTool30,
            buttonTool31,
            buttonTool32,
            buttonTool33,
            popupMenuTool14,
            textBoxTool1,
            labelTool2,
            labelTool3,
            labelTool4,
            buttonTool35,
            popupMenuTool15,
            stateButtonTool20,
            buttonTool39,
            buttonTool40,
            buttonTool41,
            popupMenuTool16,
            stateButtonTool21,
            popupMenuTool17,
            popupMenuTool18,
            popupMenuTool19,
            buttonTool55,
            buttonTool56,
            buttonTool57,
            buttonTool58,
            buttonTool59,
            buttonTool60,
            buttonTool61,
            buttonTool62,
            buttonTool63,
            popupMenuTool20,
            buttonTool81,
            buttonTool82,
            buttonTool83,
            buttonTool84,
            buttonTool85,
            buttonTool86,
            buttonTool87,
            buttonTool88,
            buttonTool89,
            buttonTool90,
            buttonTool91,
            buttonTool92,
            buttonTool93,
            buttonTool94,
            buttonTool95,
            buttonTool96,
            buttonTool97,
            buttonTool98,
            buttonTool99,
            stateButtonTool24,
            popupMenuTool21,
            buttonTool100,
            buttonTool101,
            buttonTool102,
            buttonTool103,
            buttonTool104,
            buttonTool105,
            buttonTool106,
            buttonTool107,
            buttonTool108,
            buttonTool109,
            buttonTool110});
            this.m_appToolbarManager.BeforeToolbarListDropdown += new Infragistics.Win.UltraWinToolbars.BeforeToolbarListDropdownEventHandler(this.OnBeforeToolbarListDropdown);
            this.m_appToolbarManager.BeforeToolDropdown += new Infragistics.Win.UltraWinToolbars.BeforeToolDropdownEventHandler(this.OnBeforeToolDropdown);
            this.m_appToolbarManager.ToolClick += new Infragistics.Win.UltraWinToolbars.ToolClickEventHandler(this.OnToolClick);
            this.m_toolbarImages.ImageStream = ((ImageListStreamer)(resources.GetObject("m_toolbarImages.ImageStream")));
            this.m_toolbarImages.TransparentColor = Color.Transparent;
            this.m_toolbarImages.Images.SetKeyName(0, "hide_workspace_bar.png");
            this.m_toolbarImages.Images.SetKeyName(1, "show_workspace_bar.png");
            this.m_toolbarImages.Images.SetKeyName(2, "send_to_live.png");
            this.m_ctrlToolbarDockAreaBottom.AccessibleRole = AccessibleRole.Grouping;
            this.m_ctrlToolbarDockAreaBottom.BackColor = Color.FromArgb(191, 219, 255);
            this.m_ctrlToolbarDockAreaBottom.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom;
            this.m_ctrlToolbarDockAreaBottom.ForeColor = SystemColors.ControlText;
            this.m_ctrlToolbarDockAreaBottom.Location = new Point(0, 570);
            this.m_ctrlToolbarDockAreaBottom.Name = "m_ctrlToolbarDockAreaBottom";
            this.m_ctrlToolbarDockAreaBottom.Size = new Size(1243, 0);
            this.m_ctrlToolbarDockAreaBottom.ToolbarsManager = this.m_appToolbarManager;
            this.m_ctrlToolbarDockAreaLeft.AccessibleRole = AccessibleRole.Grouping;
            this.m_ctrlToolbarDockAreaLeft.BackColor = Color.FromArgb(191, 219, 255);
            this.m_ctrlToolbarDockAreaLeft.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Left;
            this.m_ctrlToolbarDockAreaLeft.ForeColor = SystemColors.ControlText;
            this.m_ctrlToolbarDockAreaLeft.Location = new Point(0, 46);
            this.m_ctrlToolbarDockAreaLeft.Name = "m_ctrlToolbarDockAreaLeft";
            this.m_ctrlToolbarDockAreaLeft.Size = new Size(0, 524);
            this.m_ctrlToolbarDockAreaLeft.ToolbarsManager = this.m_appToolbarManager;
            this.m_ctrlToolbarDockAreaRight.AccessibleRole = AccessibleRole.Grouping;
            this.m_ctrlToolbarDockAreaRight.BackColor = Color.FromArgb(191, 219, 255);
            this.m_ctrlToolbarDockAreaRight.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Right;
            this.m_ctrlToolbarDockAreaRight.ForeColor = SystemColors.ControlText;
            this.m_ctrlToolbarDockAreaRight.Location = new Point(1243, 46);
            this.m_ctrlToolbarDockAreaRight.Name = "m_ctrlToolbarDockAreaRight";
            this.m_ctrlToolbarDockAreaRight.Size = new Size(0, 524);
            this.m_ctrlToolbarDockAreaRight.ToolbarsManager = this.m_appToolbarManager;
            this.m_ocxPreferences.Enabled = true;
            this.m_ocxPreferences.Location = new Point(898, 494);
            this.m_ocxPreferences.Name = "m_ocxPreferences";
            this.m_ocxPreferences.OcxState = ((AxHost.State)(resources.GetObject("m_ocxPreferences.OcxState")));
            this.m_ocxPreferences.Size = new Size(225, 63);
            this.m_ocxPreferences.TabIndex = 35;
            this.m_ocxPreferences.Visible = false;
            this.m_ocxPreferences.AxVersion += new AxOC_PREFERLib._DOCPreferEvents_AxVersionEventHandler(this.OnOcxPreferAxVersion);
            this.m_ocxLink.BackColor = Color.Black;
            this.m_ocxLink.ForeColor = Color.White;
            this.m_ocxLink.Location = new Point(737, 486);
            this.m_ocxLink.Margin = new Padding(4, 5, 4, 5);
            this.m_ocxLink.Name = "m_ocxLink";
            this.m_ocxLink.Size = new Size(150, 50);
            this.m_ocxLink.TabIndex = 34;
            this.m_ocxLink.Visible = false;
            this.m_ocxLink.OcxLinkRequest += new RENLAREL.OblaRo.OCX.OcxLinkEventHandler(this.OnOcxLinkRequest);
            this.m_ocxLink.OcxLinkResponse += new RENLAREL.OblaRo.OCX.OcxLinkEventHandler(this.OnOcxLinkResponse);
            this.m_ocxVideo.AppSettings = null;
            this.m_ocxVideo.AxError = ((short)(0));
            this.m_ocxVideo.BackColor = Color.Black;
            this.m_ocxVideo.BorderStyle = BorderStyle.FixedSingle;
            this.m_ocxVideo.CueStep = 10D;
            this.m_ocxVideo.EnableToolbar = false;
            this.m_ocxVideo.Location = new Point(1054, 507);
            this.m_ocxVideo.LockRange = false;
            this.m_ocxVideo.Name = "m_ocxVideo";
            this.m_ocxVideo.OcxViewerSettings = null;
            this.m_ocxVideo.OwnerBackColor = SystemColors.Control;
            this.m_ocxVideo.ShowToolbar = false;
            this.m_ocxVideo.Size = new Size(150, 29);
            this.m_ocxVideo.TabIndex = 33;
            this.m_ocxVideo.Visible = false;
            base.AccessibleName = "";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(1243, 570);
            base.Controls.Add(this.m_ctrlAutoHideManager);
            base.Controls.Add(this.m_ocxLink);
            base.Controls.Add(this.m_ocxPreferences);
            base.Controls.Add(this.m_ocxVideo);
            base.Controls.Add(this.m_wndFileExplorer);
            base.Controls.Add(this.m_wndMediaViewer);
            base.Controls.Add(this.m_wndTranscripts);
            base.Controls.Add(this.m_ctrlNotebooks2);
            base.Controls.Add(this.m_ctrlNotebooks1);
            base.Controls.Add(this.m_wndMediaBar);
            base.Controls.Add(this.m_wndDiagnostics);
            base.Controls.Add(this.m_wndErrors);
            base.Controls.Add(this.m_wndProperties);
            base.Controls.Add(this.m_wndVersions);
            base.Controls.Add(this.m_wndVideoEditor);
            base.Controls.Add(this.m_ctrlUnpinnedTabAreaLeft);
            base.Controls.Add(this.m_ctrlUnpinnedTabAreaTop);
            base.Controls.Add(this.m_ctrlUnpinnedTabAreaBottom);
            base.Controls.Add(this.m_ctrlUnpinnedTabAreaRight);
            base.Controls.Add(this.m_ctrlToolbarDockAreaLeft);
            base.Controls.Add(this.m_ctrlToolbarDockAreaRight);
            base.Controls.Add(this.m_ctrlToolbarDockAreaBottom);
            base.Controls.Add(this.m_ctrlToolbarDockAreaTop);
            base.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            base.Name = "COCAppForm";
            this.Text = "OblaRo";
            base.WindowState = FormWindowState.Maximized;
            ((ISupportInitialize)this.m_appDockManager).EndInit();
            ((ISupportInitialize)this.m_appToolbarManager).EndInit();
            ((ISupportInitialize)this.m_ocxPreferences).EndInit();
            base.ResumeLayout(false);
		}
	}
}
