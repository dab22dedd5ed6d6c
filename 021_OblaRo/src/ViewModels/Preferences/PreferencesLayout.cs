/*
 * Describes the preferences tree as data. Panes holds an ordered list of pane definitions, and
 * each one has a key, a display name and its section definitions. The nested constant classes
 * supply the keys those sections use. A section key is its pane key, a dot and a slug, so one key
 * names both levels. BySectionKey is built once from Panes, so Find can map any section key back
 * to its pane and section with a single dictionary lookup. Section availability delegates are
 * stored here unevaluated; PreferencesPane invokes them when it builds each section, and a section
 * without one counts as available.
 */
namespace OblaRo.ViewModels.Preferences;



//-------------------------------------------------------------------------------------------------
/// <summary>	A preferences pane definition. </summary>
//-------------------------------------------------------------------------------------------------

public sealed record PreferencesPaneDefinition(string Key, string DisplayName, IReadOnlyList<PreferencesSectionDefinition> Sections);



//-------------------------------------------------------------------------------------------------
/// <summary>	Preferences layout. </summary>
//-------------------------------------------------------------------------------------------------

public static class PreferencesLayout
{

   //==========================================================================================
   // STATICS
   //==========================================================================================

	//-------------------------------------------------------------------------------------------------
	/// <summary>	The panes. </summary>
	//-------------------------------------------------------------------------------------------------

		public static IReadOnlyList<PreferencesPaneDefinition> Panes { get; } =
		[
		   new(

			   "ui",
			   "User Interface",

			   [
			      new(

				      UserInterface.Appearance,
				      "Appearance"
				   ),

				  new(
					  
					  UserInterface.Accessibility,
					  "Accessibility"
				  )
			   ]
			),

		   new(

			   "online",
			   "Online Features",

			   [
				  new(

					  OnlineFeatures.Updates,
					  "Updates",
					  () => Globals.HasFeature_Updates_Online
				   ),

				   new(
					   
					   OnlineFeatures.HelpLinks,
						"Help & Support Links",
						() => Globals.HasFeature_OnlineHelp
					),

				  new(
					  
					  OnlineFeatures.Feedback,
					  "Feedback & Error Reporting",
					  () => Globals.HasFeature_Telemetry_Any
				  ),

					new(
						
						OnlineFeatures.Licensing,
						"Licensing",
						() => Globals.HasFeature_Licensing_Provider_AnyOnline
					)
			   ]
			),

			new(

				 "media-bar",
				 "Media Bar",
            [
				   new(

					   MediaBar.SearchAndNavigation,
							"Search & Navigation"
					),

					new(

						MediaBar.Notebooks,
						"Notebooks"
					)
				]
			),

		   new(

			   "files",
				"Files & Media",
				[
				   new(
						FilesAndMedia.FileTypes,
						"File Types"
					),

				   new(
						FilesAndMedia.PdfDocuments,
						"PDF Documents"
					),

				   new(
						FilesAndMedia.StorageLocations,
						"Storage Locations"
					)
				]
			),

			new(

				"presentation",
				"Presentation",
				[
					new(
						Presentation.Behavior,
						"Behavior"
					),

					new(
						Presentation.Background,
						"Background"
					),

					new(
						Presentation.LayoutAndScrolling,
						"Layout & Scrolling"
					),

					new(
						Presentation.Toolbar,
						"Toolbar"
					),

					new(
						Presentation.StatusBar,
						"Status Bar"
					),

					new(
						Presentation.Annotations,
						"Annotations"
					)
				]
			),

			new(

				"playback",
				"Playback",
				[
				   new(
						Playback.AudioAndVideo,
						"Audio & Video"
					),

				   new(
						Playback.Designations,
						"Designations"
					),

				   new(
						Playback.MediaScripts,
						"Media Scripts"
					),

				   new(
						Playback.Waveform,
						"Waveform"
					)
					
				]
			),

			new(

				"designations",
				"Designations",
			   [
				   new(
						Designations.LinkedDocuments,
						"Linked Documents"
					),

				   new(
						Designations.ScrollingText,
						"Scrolling Text"
					),

				   new(
						Designations.ScrollingTextStyle,
						"Scrolling Text Style"
					),

				   new(
						Designations.SmoothScrolling,
						"Smooth Scrolling"
					)
				]
			),

			new(

				"transcripts",
				"Transcripts",
			   [
				   new(
						Transcripts.PublishedText,
						"Published Text"
					),

				   new(
						Transcripts.PublishedTextLayout,
						"Published Text Layout"
					),

				   new(
						Transcripts.TranscriptViewer,
						"Transcript Viewer"
					)
				]
			),

			new(

				Hotkeys.Pane,
				"Hotkeys",
				KeyboardPreferencesViewModel.SectionOrder
					.Select(c => new PreferencesSectionDefinition(
						KeyboardPreferencesViewModel.GetSectionKey(c),
						KeyboardPreferencesViewModel.GetSectionTitle(c)))
					.ToList()
			),

			new(

				"case",
				"Current Case",
			   [
				   new(
						CurrentCase.CaseFolders,
						"Case Folders"
					),

				   new(
						CurrentCase.CaseActivityLog,
						"Case Activity Log"
					)
				]
			),

			new(

				"advanced",
				"Advanced",
			   [
				   new(
						Advanced.PresentationAndViewer,
						"Presentation & Viewer"
					),

				   new(
						Advanced.HardwareAcceleration,
						"Hardware Acceleration"
					),

				   new(
						Advanced.Database,
						"Database"
					),

				   new(
						Advanced.Logging,
						"Logging"
					),

				   new(
						Advanced.ExperimentalFeatures,
						"Experimental Features"
					)
				]
			)
		];

	//--------------------------------------------------------------------------------------------
	/// <summary>	Pane key. </summary>
	//--------------------------------------------------------------------------------------------

	public static class UserInterface
	{
		/// <summary>
		/// Equals the literal "ui" given as the first pane's key in Panes, and it prefixes every
		/// section key in this class.
		/// </summary>
		public const string Pane = "ui";

		/// <summary>
		/// A const string interpolated only from other consts is resolved at compile time. This
		/// value is therefore "ui.appearance" and can be used wherever a constant is required.
		/// </summary>
		public const string Appearance = $"{Pane}.appearance";

		public const string Accessibility = $"{Pane}.accessibility";
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>	Pane key. </summary>
	//--------------------------------------------------------------------------------------------

	public static class OnlineFeatures
	{
		/// <summary>
		/// Each of this pane's four sections carries a Globals feature check in Panes. A
		/// PreferencesPane built from it reports IsAvailable false when every one of those checks
		/// returns false.
		/// </summary>
		public const string Pane = "online";

		/// <summary>
		/// Paired in Panes with Globals.HasFeature_Updates_Online. The key stays defined and
		/// indexed in BySectionKey even when that check marks the section unavailable.
		/// </summary>
		public const string Updates = $"{Pane}.updates";

		public const string HelpLinks = $"{Pane}.help-links";

		public const string Feedback = $"{Pane}.feedback";

		public const string Licensing = $"{Pane}.licensing";
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>	Pane key. </summary>
	//--------------------------------------------------------------------------------------------

	public static class MediaBar
	{
		/// <summary>
		/// Keys may contain hyphens. BySectionKey uses StringComparer.Ordinal, so a key passed to
		/// Find must match exactly, including case and punctuation.
		/// </summary>
		public const string Pane = "media-bar";

		public const string SearchAndNavigation = $"{Pane}.search-and-navigation";

		public const string Notebooks = $"{Pane}.notebooks";
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>	Pane key. </summary>
	//--------------------------------------------------------------------------------------------

	public static class FilesAndMedia
	{
		/// <summary>
		/// The key "files" differs from the class name. Section keys here start with "files.", for
		/// example "files.pdf-documents".
		/// </summary>
		public const string Pane = "files";

		public const string FileTypes = $"{Pane}.file-types";

		public const string PdfDocuments = $"{Pane}.pdf-documents";

		public const string StorageLocations = $"{Pane}.storage-locations";
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>	Pane key. </summary>
	//--------------------------------------------------------------------------------------------

	public static class CurrentCase
	{
		/// <summary>
		/// Matches the "case" key given in Panes for the Current Case pane, whose two sections use
		/// the keys below.
		/// </summary>
		public const string Pane = "case";

		public const string CaseFolders = $"{Pane}.case-folders";

		public const string CaseActivityLog = $"{Pane}.case-activity-log";
	}

	/// <summary>
	/// These keys qualify Pane with the class name. That yields the same value as the bare Pane
	/// used in other classes, for example "presentation.toolbar".
	/// </summary>
	public static class Presentation
	{
		public const string Pane = "presentation";

		public const string Behavior = $"{Presentation.Pane}.behavior";

		public const string Background = $"{Presentation.Pane}.background";

		public const string LayoutAndScrolling = $"{Presentation.Pane}.layout-and-scrolling";

		public const string Toolbar = $"{Presentation.Pane}.toolbar";

		public const string StatusBar = $"{Presentation.Pane}.status-bar";

		public const string Annotations = $"{Presentation.Pane}.annotations";
	}

	public static class Playback
	{
		/// <summary>
		/// The Playback pane lists its sections in Panes in the order AudioAndVideo, Designations,
		/// MediaScripts, Waveform, and a PreferencesPane keeps that order.
		/// </summary>
		public const string Pane = "playback";

		public const string AudioAndVideo = $"{Playback.Pane}.audio-and-video";

		/// <summary>
		/// Gives "playback.designations", which differs from the Designations pane's key
		/// "designations". Every section key must be unique across all panes, because ToDictionary
		/// throws on a duplicate during static initialization.
		/// </summary>
		public const string Designations = $"{Playback.Pane}.designations";

		public const string MediaScripts = $"{Playback.Pane}.media-scripts";

		public const string Waveform = $"{Playback.Pane}.waveform";
	}

	/// <summary>
	/// Inside Playback the name Designations resolves to Playback's constant. In Panes,
	/// Designations.LinkedDocuments reaches this nested class because of the qualifier.
	/// </summary>
	public static class Designations
	{
		public const string Pane = "designations";

		public const string LinkedDocuments = $"{Designations.Pane}.linked-documents";

		public const string ScrollingText = $"{Designations.Pane}.scrolling-text";

		public const string ScrollingTextStyle = $"{Designations.Pane}.scrolling-text-style";

		/// <summary>
		/// With the pane key, this resolves to "designations.smooth-scrolling".
		/// </summary>
		public const string SmoothScrolling = $"{Designations.Pane}.smooth-scrolling";
	}

	public static class Transcripts
	{
		/// <summary>
		/// The section keys in this class resolve to "transcripts.published-text",
		/// "transcripts.published-text-layout" and "transcripts.transcript-viewer".
		/// </summary>
		public const string Pane = "transcripts";

		public const string PublishedText = $"{Transcripts.Pane}.published-text";

		public const string PublishedTextLayout = $"{Transcripts.Pane}.published-text-layout";

		public const string TranscriptViewer = $"{Transcripts.Pane}.transcript-viewer";
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>	Pane key. </summary>
	//--------------------------------------------------------------------------------------------

	public static class Hotkeys
	{
		/// <summary>
		/// Hotkeys declares only a pane key. Its section keys come from
		/// KeyboardPreferencesViewModel.GetSectionKey, applied to each entry of SectionOrder when
		/// Panes is initialized, so they are not listed as constants. Those keys still go into
		/// BySectionKey and must not collide with any key here.
		/// </summary>
		public const string Pane = "hotkeys";
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>	Pane key. </summary>
	//--------------------------------------------------------------------------------------------

	public static class Advanced
	{
		/// <summary>
		/// Advanced is the last entry in Panes, so it comes last in the list's order.
		/// </summary>
		public const string Pane = "advanced";

		public const string PresentationAndViewer = $"{Pane}.presentation-and-viewer";

		public const string HardwareAcceleration = $"{Pane}.hardware-acceleration";

		/// <summary>
		/// Resolves to "advanced.database". Find("advanced.database") returns the Advanced pane
		/// together with its Database section.
		/// </summary>
		public const string Database = $"{Pane}.database";

		public const string Logging = $"{Pane}.logging";

		/// <summary>
		/// BySectionKey is a static field initializer placed after Panes. Static initializers run
		/// in text order, so Panes is already populated when BySectionKey reads it; moving it above
		/// Panes would make it read null. In Find, a key that is not present yields null, while a
		/// null key makes TryGetValue throw ArgumentNullException.
		/// </summary>
		public const string ExperimentalFeatures = $"{Pane}.experimental-features";
	}

	//==========================================================================================
	// LOOKUPS
	//==========================================================================================

	/// <summary>	Section key → (pane, section). </summary>
	private static readonly Dictionary<string, (PreferencesPaneDefinition Pane,
		PreferencesSectionDefinition Section)> BySectionKey =

		Panes
			.SelectMany(p => p.Sections.Select(s => (Pane: p, Section: s)))
			.ToDictionary(x => x.Section.Key, x => x, StringComparer.Ordinal);

	//----------------------------------------------------------------------------------------
	/// <summary>	Find the pane/section a section key belongs to. </summary>
	//----------------------------------------------------------------------------------------

	public static (PreferencesPaneDefinition Pane, PreferencesSectionDefinition Section)? Find(string sectionKey) =>
		BySectionKey.TryGetValue(sectionKey, out var entry) ? entry : null;
}
