namespace OblaRo.Services.UnifiedSearch;

/// <summary>One searchable piece of a help article: its title, a heading, or a passage of text.</summary>
public sealed class UnifiedSearchHelpEntry
{
    /// <summary>
    /// Subtitle holds the section for a title entry, the page title for a heading, and the snippet
    /// for a content entry.
    /// </summary>
    public UnifiedSearchHelpEntry(UnifiedSearchHelpEntryKind kind, string title, string searchText, string? subtitle, string pageUrl, string? anchor)
    {
        Kind = kind;
        Title = title;
        SearchText = searchText;
        Subtitle = subtitle;
        PageUrl = pageUrl;
        Anchor = anchor;
    }

    public UnifiedSearchHelpEntryKind Kind { get; }
    public string Title { get; }
    public string SearchText { get; }
    public string? Subtitle { get; }
    public string PageUrl { get; }
    /// <summary>
    /// Anchor includes its leading "#" so it can be appended to an absolute URL as is.
    /// </summary>
    public string? Anchor { get; }
}
