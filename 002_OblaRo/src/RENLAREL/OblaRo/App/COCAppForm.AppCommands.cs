/*
 * Declares, inside the partial COCAppForm class, a private enumeration naming the application's
 * commands: case and clipboard actions, pane visibility, import and export, help, workspace slots
 * and background queue items. No member has an explicit value, so each takes the next integer in
 * declaration order, starting at zero.
 */
namespace RENLAREL.OblaRo.App
{																				// --- COCAppForm

	using System.Collections;

	using System.Windows.Forms;

	using Infragistics.Win;
	using Infragistics.Win.UltraWinDock;
	using Infragistics.Win.UltraWinToolbars;
	using Ookii.Dialogs;

	using RENLAREL.Core.Debug;
	using RENLAREL.Core.Exceptions;
	using RENLAREL.OblaRo.Core;
	using RENLAREL.OblaRo.Core.Mem;
	using RENLAREL.OblaRo.Processing;
	using RENLAREL.OblaRo.Processing.Licensing;
	using RENLAREL.OblaRo.Processing.Persistence;
	using RENLAREL.OblaRo.Processing.Services;
	using RENLAREL.OblaRo.UI;
	using RENLAREL.oblaro.Admin;
	using RENLAREL.oblaRo.Boxes;
	using RENLAREL.OblaRo.DateDisp;
	using RENLAREL.oblaRo.Exhibits;
	using RENLAREL.oblaRo.Installer;
	using RENLAREL.oblaRo.Reports.Winforms;
	using RENLAREL.OblaRo.TranscriptDisp;
	using RENLAREL.OblaRo.Video.Dll;
	using RENLAREL.oblaro.Views;
	using RENLAREL.oblaro.Views.Properties;
	using RENLAREL.oblaro.Views.Viewer;
	using RENLAREL.oblaro.Views.Media;
	using RENLAREL.oblaro.Views.Transcript;
	using RENLAREL.oblaro.Views.oc2STV;
	using RENLAREL.Core.Mem;
	using RENLAREL.oblaro.Views.Depos;
	using RENLAREL.oblaro.Views.Connector;

	using Logger;
	using Timer=System.Windows.Forms.Timer;
	using foo = RENLAREL.OblaRo.UI;
	using O_C=RENLAREL.OblaRo.Core;

	using AxOC_PREFERLib;
	using RENLAREL.OblaRo.Reports.Winforms.Services;
	using RENLAREL.oblaro.Admin.Menu;
	using RENLAREL.oblaro.Admin.Settings;
	using KeyboardMapList=System.Collections.Hashtable;


	public partial class	COCAppForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Being private and nested, these identifiers are usable only from code inside COCAppForm,
		/// across any of its partial files.
		/// </summary>
		private enum EAppCommands
		{																		// --- EAppCommands
			/// <summary>
			/// Invalid comes first and so equals 0, which is also the default value of any
			/// EAppCommands field or variable that is never assigned.
			/// </summary>
			Invalid,

			NewCase,
			OpenCase,
			Exit,

			Copy,
			Paste,
			/// <summary>
			/// Recent1 is 6 and the five slots are consecutive, so subtracting Recent1 gives a
			/// zero-based index; for example, Recent3 minus Recent1 is 2.
			/// </summary>
			Recent1,
			Recent2,
			Recent3,
			Recent4,
			Recent5,

			SetPreferences,

			ShowFileExplorer,
			ShowMediaBar,
			ShowViewer,
			ShowProperties,
			ShowTranscripts,
			ShowVideo,
			ShowNotebooks1,
			ShowNotebooks2,
			ShowErrors,
			ShowVersions,
			ShowDiagnostics,
			ShowAll,

			ReloadDatabase,
			LockPanes,

			ExportMenu,
			ExportExhibitList,
			ImportMenu,
			ImportLiveTreatments,
			ImportAsciiPresentations,
			ImportXMLPresentations,
			ImportAsciiDepoRuns,
			ImportXMLDepoRuns,
			ImportTextMapDepoRuns,
			ImportAsciiNotebooks,
			ImportXMLNotebooks,
			ImportAsciiNames,
			ImportAsciiBates,

			AboutBox,
			Print,

			Debug1,
			Debug2,

			HelpCenter,
			ContactOblaRo,
			HelpLiveKeyboard,

			WorkspaceMenu,
			/// <summary>
			/// Workspace1 is 47 through Workspace16 at 62, so subtracting Workspace1 maps the
			/// sixteen slots to 0 through 15.
			/// </summary>
			Workspace1,
			Workspace2,
			Workspace3,
			Workspace4,
			Workspace5,
			Workspace6,
			Workspace7,
			Workspace8,
			Workspace9,
			Workspace10,
			Workspace11,
			Workspace12,
			Workspace13,
			Workspace14,
			Workspace15,
			Workspace16,
			FindWorkspace,
			SaveWorkspace,

			ShowWorkspaceBar,
			GoLive,
			InstallUpdates,
			ReleaseLicense,
			BackgroundQueue,
			/// <summary>
			/// Inserting a member above this point renumbers every later member, so new commands
			/// added at the end keep all existing values unchanged.
			/// </summary>
			BackgroundQueueErrors,
		}																		// --- EAppCommands
	}
}																				// --- COCAppForm
