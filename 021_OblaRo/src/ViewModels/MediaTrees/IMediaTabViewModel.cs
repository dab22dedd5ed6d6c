namespace OblaRo.ViewModels.MediaTrees
{
    /// <summary>
    /// Represents a viewmodel driving a media tab.
    /// </summary>
    public interface IMediaTabViewModel : IMediaTreeViewModel
    {
        /// <summary>
        /// Show the first search result selected.
        /// </summary>
        /// <returns>Returns true if an item was selected.</returns>
        Task<bool> ShowFirstSearchResult();

        /// <summary>
        /// Clears the local search filter.
        /// </summary>
        void ClearLocalSearchFilter();

        /// <summary>
        /// Clears the search.
        /// </summary>
        /// <returns>Returns an awaitable task.</returns>
        Task ClearSearch();

        /// <summary>
        /// Gets or sets the search text.
        /// </summary>
        string SearchText { get; set; }

        /// <summary>
        /// Gets whether any search text is specified.
        /// </summary>
        bool HasSearchText { get; }

        /// <summary>
        /// Gets the search status.
        /// </summary>
        string SearchStatus { get; }

        /// <summary>
        /// Gets or sets whether the search bar is visible.
        /// </summary>
        bool IsSearchBarVisible { get; set; }

        /// <summary>
        /// Gets or sets a value whether a search should be local.
        /// </summary>
        bool IsSearchLocal { get; set; }

        /// <summary>
        /// Gets whether the view is searching or filtered.
        /// </summary>
        bool IsSearchingOrFiltered { get; }
    }
}
