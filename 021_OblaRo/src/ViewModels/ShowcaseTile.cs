using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// One showcase suggestion card as the demo page sees it. Wraps a
/// <see cref="ShowcaseItem"/> with the display formatting (the duration badge,
/// the duration text) and the thumbnail loading state, so the page's code
/// behind stays display-mechanics-free.
/// </summary>
public class ShowcaseTile : ObservableObject, IShowcaseTile
{
    private readonly IShowcaseService _showcase;
    private readonly Action<ShowcaseItem> _play;
    private string? _thumbnailPath;
    private bool _isThumbnailLoaded;

    /// <param name="item">The suggestion this tile shows.</param>
    /// <param name="showcase">Thumbnail resolver.</param>
    /// <param name="play">Plays the suggestion when the user picks the tile.</param>
    public ShowcaseTile(ShowcaseItem item, IShowcaseService showcase,
        Action<ShowcaseItem> play)
    {
        Item = item;
        _showcase = showcase;
        _play = play;
    }

    /// <summary>The curated item behind this tile.</summary>
    public ShowcaseItem Item { get; }

    /// <summary>Display title.</summary>
    public string Title => Item.Title;

    /// <summary>Display subtitle.</summary>
    public string Subtitle => Item.Subtitle;

    /// <summary>Whether the tile shows a duration badge.</summary>
    public bool HasDuration => Item.DurationValue.HasValue;

    /// <summary>Human-readable duration (empty when the duration is unknown).</summary>
    public string DurationText
    {
        get
        {
            // HasDuration tests the same value, so the badge shows exactly when this text is
            // non-empty.
            if (Item.DurationValue is not TimeSpan duration) return string.Empty;
            // One hour or more switches to the hour format, so 1:05:09 shows as "1:05:09" while 65
            // seconds shows as "1:05"; at 25 hours TimeSpan's h specifier drops the day part.
            return duration.TotalHours >= 1
                ? duration.ToString(@"h\:mm\:ss")
                : duration.ToString(@"m\:ss");
        }
    }

    /// <summary>Available thumbnail file, set after <see cref="LoadThumbnail"/>.</summary>
    public string? ThumbnailPath
    {
        get => _thumbnailPath;
        private set => SetProperty(ref _thumbnailPath, value);
    }

    /// <summary>True once the thumbnail lookup has completed (found or not).</summary>
    public bool IsThumbnailLoaded
    {
        get => _isThumbnailLoaded;
        private set => SetProperty(ref _isThumbnailLoaded, value);
    }

    /// <summary>Resolves the thumbnail asynchronously.</summary>
    public async Task LoadThumbnail()
    {
        // A null result still counts as a finished lookup, so the page can tell "no thumbnail"
        // apart from "still loading".
        ThumbnailPath = await _showcase.GetThumbnailPath(Item);
        // Set only after the await so IsThumbnailLoaded never reads true while ThumbnailPath is
        // still unresolved; if GetThumbnailPath throws, the flag stays false.
        IsThumbnailLoaded = true;
    }

    /// <summary>Plays the suggested item.</summary>
    public void Play() => _play(Item);
}
