namespace OblaRo.Media;

/// <summary>
/// Declined is distinct from the change kinds; zero means unchanged.
/// </summary>
public enum PdfPageCheckOutcome
{
    Unchanged = 0,
    ContentChanged,
    PagesAdded,
    PagesRemoved,
    Declined,
}
