/*
 * Holds the media bar's user options: the media tree batch size, type-to-select, the
 * add-to-notebook behavior, media script defaults, the search result cap, fill-Bates choices,
 * admitted and unadmitted display styling, notebook tags, and one MediaTreeSettings object for
 * each of eight media trees. Scalar values sit in private fields behind setters that pass through
 * Notifier.SetProperty. The tree objects and the tag list are get-only members created with the
 * instance. SetDefaults assigns every group. CopyTo pushes values into an existing destination
 * without replacing its tree or tag objects. IsEquivalent compares values group by group and stops
 * at the first difference.
 */
using System;
using System.Linq;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Drawing;
using OblaRo.ViewModels;

namespace OblaRo.Settings
{
	public class MediaBarSettings : Settings<MediaBarSettings>
	{
#region Private data
		/// <summary>
		/// Backing fields for the scalar settings; in this class each one is read and written only
		/// through its property.
		/// </summary>
		private int _mediaTreeNodeInitialBatchSize;
		private bool _isTypeToSelectEnabled;
		private MediaBarAddToTargetNotebookBehavior _addToTargetNotebookBehavior;
		private bool _mediaScriptAutoAdvanceDefault;
		private TimeSpan _mediaScriptWaitTimeDefault;
		private int _searchMaxResultCount;
		private AssignBatesNumbersTo _fillBatesAssignNumbersTo;
		private bool _fillBatesSkipExistingBates;
		private bool _fillBatesWarnIfConflicts;
		private bool _autoOptimizeSlowDocs;
		private bool _isAdmittedIconColored;
		private bool _isAdmittedCaptionColored;
		private bool _isAdmittedIndicatorShown;
		private bool _isUnadmittedIndicatorShown;
		private bool _isUnadmittedIndicatorShownWhenNoAdmitted;
		private Color _admittedColor;
#endregion

		/// <summary>
		/// Leaves the scalar fields at their zero values (0, false, TimeSpan.Zero, the enums' zero
		/// members), because only SetDefaults assigns real defaults; the eight tree settings are
		/// already defaulted by their own constructor.
		/// </summary>
		public MediaBarSettings()
		{ }

		/// <summary>
		/// Runs the cheap scalar checks first and returns false at the first mismatch, so the walk
		/// over the tag list happens only when everything before it matched.
		/// </summary>
		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			// The type pattern also fails for null, so comparing with null or with another
			// settings type returns false instead of throwing.
			if (!(other is MediaBarSettings s))
				return false;

			// Search
			if (!MediaTreeNodeInitialBatchSize.IsEquivalent(s.MediaTreeNodeInitialBatchSize))
				return false;

			if (IsTypeToSelectEnabled != s.IsTypeToSelectEnabled)
				return false;

			// Add records
			if (AddToTargetNotebookBehavior != s.AddToTargetNotebookBehavior)
				return false;

			// Media scripts
			if (MediaScriptAutoAdvanceDefault != s.MediaScriptAutoAdvanceDefault)
				return false;
			// The wait time goes through the IsEquivalent extension, like the integer counts,
			// instead of through ==.
			if (!MediaScriptWaitTimeDefault.IsEquivalent(s.MediaScriptWaitTimeDefault))
				return false;

			if (!SearchMaxResultCount.IsEquivalent(s.SearchMaxResultCount))
				return false;

			// Admit
			if (s.IsAdmittedIconColored != IsAdmittedIconColored)
				return false;
			if (s.IsAdmittedCaptionColored != IsAdmittedCaptionColored)
				return false;
			if (s.IsAdmittedIndicatorShown != IsAdmittedIndicatorShown)
				return false;
			if (s.IsUnadmittedIndicatorShown != IsUnadmittedIndicatorShown)
				return false;
			if (s.IsUnadmittedIndicatorShownWhenNoAdmitted != IsUnadmittedIndicatorShownWhenNoAdmitted)
				return false;
			// AdmittedColor is compared with the Color type's != operator.
			if (s.AdmittedColor != AdmittedColor)
				return false;

			// Notebook tags
			if (!NotebookTags.SequenceEqual(s.NotebookTags))
				return false;

			return true;
		}

		/// <summary>
		/// Assigns through the destination's public setters, so each value passes through the
		/// destination's own Notifier.SetProperty and notification path.
		/// </summary>
		public override void CopyTo(MediaBarSettings destination, bool deepCopy = false)
		{
			destination.MediaTreeNodeInitialBatchSize = this.MediaTreeNodeInitialBatchSize;
			destination.AddToTargetNotebookBehavior = this.AddToTargetNotebookBehavior;
			destination.MediaScriptAutoAdvanceDefault = this.MediaScriptAutoAdvanceDefault;
			destination.MediaScriptWaitTimeDefault = this.MediaScriptWaitTimeDefault;
			destination.SearchMaxResultCount = this.SearchMaxResultCount;
			destination.IsAdmittedIconColored = this.IsAdmittedIconColored;
			destination.IsAdmittedCaptionColored = this.IsAdmittedCaptionColored;
			destination.IsAdmittedIndicatorShown = this.IsAdmittedIndicatorShown;
			destination.IsUnadmittedIndicatorShown = this.IsUnadmittedIndicatorShown;
			destination.IsUnadmittedIndicatorShownWhenNoAdmitted = this.IsUnadmittedIndicatorShownWhenNoAdmitted;
			destination.AdmittedColor = this.AdmittedColor;

			// The tree settings are get-only, so each one is copied into the destination's
			// existing MediaTreeSettings instance; references other code holds to those trees stay
			// valid, and deepCopy is passed through unchanged.
			this.DocumentsTreeSettings.CopyTo(destination.DocumentsTreeSettings, deepCopy);
			this.AudiovisualsTreeSettings.CopyTo(destination.AudiovisualsTreeSettings, deepCopy);
			this.TranscriptsTreeSettings.CopyTo(destination.TranscriptsTreeSettings, deepCopy);
			this.DesignationsTreeSettings.CopyTo(destination.DesignationsTreeSettings, deepCopy);
			this.MediaScriptsTreeSettings.CopyTo(destination.MediaScriptsTreeSettings, deepCopy);
			this.TimelinesTreeSettings.CopyTo(destination.TimelinesTreeSettings, deepCopy);
			this.NotebooksTreeSettings.CopyTo(destination.NotebooksTreeSettings, deepCopy);
			this.ModelsTreeSettings.CopyTo(destination.ModelsTreeSettings, deepCopy);

			destination.IsTypeToSelectEnabled = IsTypeToSelectEnabled;
			destination.AutoOptimizeSlowDocs = AutoOptimizeSlowDocs;

			// SetItems refills the destination's own list from a read-only view of this list, so
			// the two instances keep separate ObservableList objects.
			destination.NotebookTags.SetItems(this.NotebookTags.ReadOnly);
		}

		/// <summary>
		/// Resets every scalar field, hands the admitted display group to SetAdmittedDefaults,
		/// resets each of the eight trees in place, and replaces the tag list.
		/// </summary>
		public override void SetDefaults()
		{
			MediaTreeNodeInitialBatchSize = 100;
			AddToTargetNotebookBehavior = MediaBarAddToTargetNotebookBehavior.ScrollToManuallyAddedItemsIfNotPresenting;
			MediaScriptWaitTimeDefault = TimeSpan.FromSeconds(8);
			MediaScriptAutoAdvanceDefault = false;
			SearchMaxResultCount = 100;
			FillBatesAssignNumbersTo = AssignBatesNumbersTo.SelectedRecords;
			FillBatesSkipExistingBatesNumbers = false;
			FillBatesWarnIfConflicts = false;
			// Kept in its own method so the admitted display options can be restored without
			// resetting anything else.
			SetAdmittedDefaults();

			DocumentsTreeSettings.SetDefaults();
			AudiovisualsTreeSettings.SetDefaults();
			TranscriptsTreeSettings.SetDefaults();
			DesignationsTreeSettings.SetDefaults();
			MediaScriptsTreeSettings.SetDefaults();
			TimelinesTreeSettings.SetDefaults();
			NotebooksTreeSettings.SetDefaults();
			ModelsTreeSettings.SetDefaults();

			IsTypeToSelectEnabled = true;
			AutoOptimizeSlowDocs = false;

			// Six tags in a fixed order; because IsEquivalent compares tags with SequenceEqual, a
			// list with the same tags in a different order counts as different.
			NotebookTags.SetItems(new[]
			{
				new Tag("Red", new Color("#F67B63")),
				new Tag("Orange", new Color("#FFBA33")),
				new Tag("Yellow", new Color("#FFEE00")),
				new Tag("Green", new Color("#74DC74")),
				new Tag("Purple", new Color("#A775FF")),
				new Tag("Pink", new Color("#CD8DCD")),
			});
		}

		/// <summary>
		/// Restores the six admitted display values; IsAdmittedCaptionOrIconColored ends up false
		/// because both of its inputs are set to false.
		/// </summary>
		public void SetAdmittedDefaults()
		{
			IsAdmittedCaptionColored = false;
			IsAdmittedIconColored = false;
			IsAdmittedIndicatorShown = true;
			IsUnadmittedIndicatorShown = false;
			IsUnadmittedIndicatorShownWhenNoAdmitted = false;
			AdmittedColor = new Color("#4b6");
		}

		/// <summary>
		/// Plain setters pass the backing field by ref to Notifier.SetProperty along with the new
		/// value.
		/// </summary>
		public int MediaTreeNodeInitialBatchSize
		{
			get { return _mediaTreeNodeInitialBatchSize; }
			set { Notifier.SetProperty(ref _mediaTreeNodeInitialBatchSize, value); }
		}

		public int SearchMaxResultCount
		{
			get { return _searchMaxResultCount; }
			set { Notifier.SetProperty(ref _searchMaxResultCount, value); }
		}

		public bool IsTypeToSelectEnabled
		{
			get { return _isTypeToSelectEnabled; }
			set { Notifier.SetProperty(ref _isTypeToSelectEnabled, value); }
		}

		public MediaBarAddToTargetNotebookBehavior AddToTargetNotebookBehavior
		{
			get { return _addToTargetNotebookBehavior; }
			set { Notifier.SetProperty(ref _addToTargetNotebookBehavior, value); }
		}

		public TimeSpan MediaScriptWaitTimeDefault
		{
			get { return _mediaScriptWaitTimeDefault; }
			set { Notifier.SetProperty(ref _mediaScriptWaitTimeDefault, value); }
		}

		public bool MediaScriptAutoAdvanceDefault
		{
			get { return _mediaScriptAutoAdvanceDefault; }
			set { Notifier.SetProperty(ref _mediaScriptAutoAdvanceDefault, value); }
		}

		public AssignBatesNumbersTo FillBatesAssignNumbersTo
		{
			get { return _fillBatesAssignNumbersTo; }
			set { Notifier.SetProperty(ref _fillBatesAssignNumbersTo, value); }
		}

		public bool FillBatesSkipExistingBatesNumbers
		{
			get { return _fillBatesSkipExistingBates; }
			set { Notifier.SetProperty(ref _fillBatesSkipExistingBates, value); }
		}

		public bool FillBatesWarnIfConflicts
		{
			get { return _fillBatesWarnIfConflicts; }
			set { Notifier.SetProperty(ref _fillBatesWarnIfConflicts, value); }
		}

		public bool AutoOptimizeSlowDocs
		{
			get { return _autoOptimizeSlowDocs; }
			set { Notifier.SetProperty(ref _autoOptimizeSlowDocs, value); }
		}

		public bool IsAdmittedIconColored
		{
			get { return _isAdmittedIconColored; }
			set
			{
				// When SetProperty returns false, the setter stops without raising any further
				// notifications.
				if (!Notifier.SetProperty(ref _isAdmittedIconColored, value))
					return;

				// IsAdmittedCaptionOrIconColored is computed from this property and
				// IsAdmittedCaptionColored, so it has to be announced whenever either of them
				// changes.
				OnPropertyChanged(nameof(IsAdmittedCaptionOrIconColored));
				OnPropertyChanged(nameof(IsAdmittedIconColored));
			}
		}

		public bool IsAdmittedCaptionColored
		{
			get { return _isAdmittedCaptionColored; }
			set
			{
				// Mirrors IsAdmittedIconColored: a real change here also announces the combined
				// IsAdmittedCaptionOrIconColored.
				if (!Notifier.SetProperty(ref _isAdmittedCaptionColored, value))
					return;

				OnPropertyChanged(nameof(IsAdmittedCaptionOrIconColored));
				OnPropertyChanged(nameof(IsAdmittedCaptionColored));
			}
		}

		/// <summary>
		/// Returns true if IsAdmittedIconColored or IsAdmittedCaptionColored is true.
		/// </summary>
		public bool IsAdmittedCaptionOrIconColored => IsAdmittedIconColored || IsAdmittedCaptionColored;

		public bool IsAdmittedIndicatorShown
		{
			get { return _isAdmittedIndicatorShown; }
			set { Notifier.SetProperty(ref _isAdmittedIndicatorShown, value); }
		}

		public bool IsUnadmittedIndicatorShown
		{
			get { return _isUnadmittedIndicatorShown; }
			set { Notifier.SetProperty(ref _isUnadmittedIndicatorShown, value); }
		}

		public bool IsUnadmittedIndicatorShownWhenNoAdmitted
		{
			get { return _isUnadmittedIndicatorShownWhenNoAdmitted; }
			set { Notifier.SetProperty(ref _isUnadmittedIndicatorShownWhenNoAdmitted, value); }
		}

		public Color AdmittedColor
		{
			get { return _admittedColor; }
			set { Notifier.SetProperty(ref _admittedColor, value); }
		}

		/// <summary>
		/// Created once with the instance and never replaced; SetDefaults and CopyTo change only
		/// its contents, through SetItems.
		/// </summary>
		public ObservableList<Tag> NotebookTags { get; } = new ObservableList<Tag>();

		/// <summary>
		/// Eight independent tree settings objects; each is defaulted by the MediaTreeSettings
		/// constructor, reset in place by SetDefaults, and copied in place by CopyTo.
		/// </summary>
		public MediaTreeSettings DocumentsTreeSettings { get; } = new MediaTreeSettings();
		public MediaTreeSettings AudiovisualsTreeSettings { get; } = new MediaTreeSettings();
		public MediaTreeSettings TranscriptsTreeSettings { get; } = new MediaTreeSettings();
		public MediaTreeSettings DesignationsTreeSettings { get; } = new MediaTreeSettings();
		public MediaTreeSettings MediaScriptsTreeSettings { get; } = new MediaTreeSettings();
		public MediaTreeSettings TimelinesTreeSettings { get; } = new MediaTreeSettings();
		public MediaTreeSettings NotebooksTreeSettings { get; } = new MediaTreeSettings();
		public MediaTreeSettings ModelsTreeSettings { get; } = new MediaTreeSettings();
	}
}
