namespace OblaRo.Data;

/// <summary>
/// The state of the page search index of a case database.
/// </summary>
public enum SearchIndexState
{
    /// <summary>The database has no search index.</summary>
    None,

    /// <summary>The index holds every page.</summary>
    Current,

    /// <summary>Changes wait in the search log to be taken in.</summary>
    Behind,

    /// <summary>The index doesn't match the pages.</summary>
    Damaged,
}
