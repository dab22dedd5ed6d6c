using OblaRo.Services;

namespace OblaRo.ViewModels.Preferences;



//-------------------------------------------------------------------------------------------------
/// <summary>	A pane in the preferences tree. </summary>
//-------------------------------------------------------------------------------------------------

public sealed class PreferencesPane : ObservableBase
{
   #region FIELDS

   //----------------------------------------------------------------------------------------
   /// <summary>	True if this pane is selected. </summary>
   //----------------------------------------------------------------------------------------

   private bool _isSelected;

   //----------------------------------------------------------------------------------------
   /// <summary>	Expanded view when searching. </summary>
   //----------------------------------------------------------------------------------------

   private bool _isExpanded;

   //----------------------------------------------------------------------------------------
   /// <summary>	(When searching) number of settings matched into this pane. </summary>
   //----------------------------------------------------------------------------------------

   private int _searchMatchCount;

   #endregion

   #region CONSTRUCTORS

   //----------------------------------------------------------------------------------------
   /// <summary>	Default constructor. </summary>
   //----------------------------------------------------------------------------------------

   public PreferencesPane(PreferencesPaneDefinition definition)
   {
      // A pane cannot exist without its definition; key, name and sections all come from it and
      // are fixed for the pane's lifetime.
      ArgumentNullException.ThrowIfNull(definition);

      Key = definition.Key;
      DisplayName = definition.DisplayName;

		// Each section's availability check runs once here, and a section with no check counts as
		// available; later changes to a feature flag are not reflected until a new pane is
		// constructed.
		Sections = definition.Sections
			.Select(s => new PreferencesSection(this, s.Key, s.Title)
			{
				IsAvailable = s.IsAvailable?.Invoke() ?? true
			})
			.ToList();
   }

   #endregion

   #region PROPERTIES

   //----------------------------------------------------------------------------------------
   /// <summary>	Gets the key. </summary>
   //----------------------------------------------------------------------------------------

   public string Key { get; }

   //----------------------------------------------------------------------------------------
   /// <summary>	Gets the human-readable name. </summary>
   //----------------------------------------------------------------------------------------

   public string DisplayName { get; }

   //----------------------------------------------------------------------------------------
   /// <summary>	Gets the sections. </summary>
   //----------------------------------------------------------------------------------------

   public IReadOnlyList<PreferencesSection> Sections { get; }

   //----------------------------------------------------------------------------------------
   /// <summary>	Gets a value indicating whether this instance is available. </summary>
   //----------------------------------------------------------------------------------------

   public bool IsAvailable => Sections.Any(s => s.IsAvailable);

   //----------------------------------------------------------------------------------------
   /// <summary>	True if this object is selected. </summary>
   //----------------------------------------------------------------------------------------

   public bool IsSelected
   {
      // Selection state is owned by the pane model, and SetProperty raises change notification
      // only when the value actually changes.
      get => _isSelected;
      set => SetProperty(ref _isSelected, value);
   }

   //----------------------------------------------------------------------------------------
   /// <summary>	True if this object is expanded. </summary>
   //----------------------------------------------------------------------------------------

   public bool IsExpanded
   {
      get => _isExpanded;
      set => SetProperty(ref _isExpanded, value);
   }

   //----------------------------------------------------------------------------------------
   /// <summary>	Gets or sets the search match count. </summary>
   //----------------------------------------------------------------------------------------

   public int SearchMatchCount
   {
      // Holds the number of search hits under this pane; it is kept separate from IsExpanded so
      // the tree can show a count without expanding.
      get => _searchMatchCount;
      set => SetProperty(ref _searchMatchCount, value);
   }

   #endregion

   #region METHODS

   //--------------------------------------------------------------------------------------------
   /// <summary>	Returns a string that represents the current object. </summary>
   //--------------------------------------------------------------------------------------------

   public override string ToString() => DisplayName;

   #endregion
}
