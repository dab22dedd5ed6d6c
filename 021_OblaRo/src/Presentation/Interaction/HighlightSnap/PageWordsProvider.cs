using OblaRo.Graphics.Media;
using OblaRo.Services.TextRecognition;

namespace OblaRo.Presentation.Interaction.HighlightSnap;

/// <summary>Where a page's words stand, and why, once a reading has been asked for.</summary>
public sealed record PageWordsStatus(
   PageWordsState State,
   string? Reason = null,
   PageWordsSource? Source = null,
   int WordCount = 0)
{
   /// <summary>A page that hasn't been asked for.</summary>
   public static PageWordsStatus NotRequested { get; } = new(PageWordsState.Unavailable, "The page has not been read.");

   /// <summary>A page being read.</summary>
   public static PageWordsStatus Reading { get; } = new(PageWordsState.Reading);

   /// <summary>A page with no words, and why.</summary>
   public static PageWordsStatus Unavailable(string reason) => new(PageWordsState.Unavailable, reason);

   /// <summary>A page with words.</summary>
   public static PageWordsStatus Ready(PageWords words) =>
      new(PageWordsState.Ready, Source: words.Source, WordCount: words.WordCount);
}

/// <summary>
/// One page, and where its words stand now.
/// </summary>
public sealed class PageWordsChangedEventArgs(MediaDescriptor.Image page, PageWordsStatus status) : EventArgs
{
   /// <summary>
   /// The page comes with each change, so a listener can drop events for pages it is not showing.
   /// </summary>
   public MediaDescriptor.Image Page { get; } = page;
   /// <summary>
   /// WordCount and Source are set only for Ready statuses; for the others they are zero and null.
   /// </summary>
   public PageWordsStatus Status { get; } = status;
}

/// <summary>
/// Tunes a provider: what to read at, how long a reading gets, how much is
/// kept.
/// </summary>
public sealed class PageWordsOptions
{
   /// <summary>How long to wait before reading - a page flipped past while scrolling is worth nothing.</summary>
   public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(200);

   /// <summary>
   /// The rasterization density, in dpi.
   /// </summary>
   public int Dpi { get; init; } = 200;

   /// <summary>
   /// How long a reading gets before the page degrades to Unavailable - a
   /// reader wedged on one page must not wedge every drag with it.
   /// </summary>
   public TimeSpan CostCeiling { get; init; } = TimeSpan.FromSeconds(4);

   /// <summary>How many pages' words are kept once read.</summary>
   public int CacheSize { get; init; } = 16;

   /// <summary>A reading yields to a repaint - it only decides what the next drag snaps to.</summary>
   public ThreadPriority WorkerPriority { get; init; } = ThreadPriority.BelowNormal;
}
