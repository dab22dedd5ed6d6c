using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.ViewModels.Preferences;



//-------------------------------------------------------------------------------------------------
/// <summary>
/// A searchable setting entry containing a simple hierarchy path and display name.
/// </summary>
//-------------------------------------------------------------------------------------------------

public sealed class PreferencesSearchEntry
{
	//--------------------------------------------------------------------------------------------
	/// <summary>	Initialises a new instance of the PreferencesSearchEntry class. </summary>
	//--------------------------------------------------------------------------------------------

	public PreferencesSearchEntry(string paneName, string key, string title,
		string sectionTitle, string? description = null, string? keywords = null, string? sectionKey = null)
	{
		// Pane name, key and title must contain visible text, while the section title may be
		// empty; an empty section title shortens Breadcrumb to just the pane name.
		ArgumentException.ThrowIfNullOrWhiteSpace(paneName);
		ArgumentException.ThrowIfNullOrWhiteSpace(key);
		ArgumentException.ThrowIfNullOrWhiteSpace(title);
		ArgumentNullException.ThrowIfNull(sectionTitle);

		PaneName = paneName;
		Key = key;
		Title = title;
		SectionTitle = sectionTitle;
		Description = description;
		Keywords = keywords;
		// A missing section key is stored as an empty string, so readers never see null here.
		SectionKey = sectionKey ?? "";
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets the name of the pane. </summary>
	//--------------------------------------------------------------------------------------------

	public string PaneName { get; }

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets the key identifying this setting. </summary>
	//--------------------------------------------------------------------------------------------

	public string Key { get; }

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets the title of the setting. </summary>
	//--------------------------------------------------------------------------------------------

	public string Title { get; }

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets the title of the section this entry appears under. </summary>
	//--------------------------------------------------------------------------------------------

	public string SectionTitle { get; }

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets the identifier of the section the setting appears under. </summary>
	//--------------------------------------------------------------------------------------------

	public string SectionKey { get; }

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets the supporting description line. </summary>
	//--------------------------------------------------------------------------------------------

	public string? Description { get; }

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets additional search hints. </summary>
	//--------------------------------------------------------------------------------------------

	public string? Keywords { get; }

	//--------------------------------------------------------------------------------------------
	/// <summary>	Gets the path of the setting within the preference hierarchy. </summary>
	//--------------------------------------------------------------------------------------------

	public string Breadcrumb => SectionTitle.Length > 0 ? PaneName + " › " + SectionTitle : PaneName;

	/// <summary>	Returns a string that represents the current object. </summary>
	public override string ToString() => $"{Breadcrumb} › {Title} [{Key}]";
}



//-------------------------------------------------------------------------------------------------
/// <summary>	Builds and warms a search index of preference settings for the preferences search. </summary>
//-------------------------------------------------------------------------------------------------

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPreferencesSearchIndexProvider))]
public sealed class PreferencesSearchIndexProvider : IPreferencesSearchIndexProvider
{
	private readonly Func<IPreferencesViewModel> _preferencesFactory;

	/// <summary>
	/// Holds the single shared build; a completed or running task is reused by every caller, so the
	/// expensive build runs once per provider.
	/// </summary>
	private Task<IReadOnlyList<PreferencesSearchEntry>>? _index;

	/// <summary>
	/// Guards the check-and-start below so two concurrent first callers cannot start two builds.
	/// </summary>
	private readonly object _gate = new();

	public PreferencesSearchIndexProvider(Func<IPreferencesViewModel> preferencesFactory)
		=> _preferencesFactory = preferencesFactory;

	/// <summary>
	/// Fire-and-forget start of the build; a failure is routed to the preferences log instead of
	/// going unobserved.
	/// </summary>
	public void Warm() => GetIndexTask().HandleFaulted(LogAspect.Preferences);

	/// <summary>
	/// Cancelling the token abandons only this caller's wait; the shared build keeps running for
	/// others.
	/// </summary>
	public Task<IReadOnlyList<PreferencesSearchEntry>> GetIndex(CancellationToken ct)
		=> GetIndexTask().WaitAsync(ct);

	private Task<IReadOnlyList<PreferencesSearchEntry>> GetIndexTask()
	{
		lock (_gate)
		{
			// A faulted or cancelled build is discarded and restarted on the next request, so one
			// failure does not make the index permanently unavailable.
			if (_index is null || _index.IsFaulted || _index.IsCanceled)
				_index = Task.Run(Build);

			return _index;
		}
	}

	//-------------------------------------------------------------------------------------------------
	// Builds the search index by creating a temporary preferences view model and collecting
	// all search entries from all preference panes. This is the expensive operation that benefits
	// from being warmed asynchronously.
	//-------------------------------------------------------------------------------------------------
	private IReadOnlyList<PreferencesSearchEntry> Build()
	{
		// A throwaway preferences view model is created solely to collect entries; its panes'
		// GetSearchEntries output is flattened into one list in pane order.
		var temp = _preferencesFactory();
		return temp.Models.SelectMany(p => p.GetSearchEntries()).ToList();
	}
}
