/*
 * Downloads the OS-specific showcase feed, stores its raw JSON through the content cache, and
 * turns it into the Items list and a FeaturedItem. Refresh and LoadFromCache both parse a
 * ShowcaseConfig and hand it to Apply. Apply filters items by required fields, kind, publish
 * window, platform, SKU and app version, sorts them, and picks the featured item. Seen item IDs
 * and the last featured ID live in app settings, so the featured pick favors unseen items and
 * alternates when several candidates qualify.
 */
using OblaRo.IO;
using OblaRo.Net;

namespace OblaRo.Services
{
    /// <summary>
    /// Fetches, caches and evaluates showcase feed content.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IShowcaseService) })]
    public class ShowcaseService : ServiceBase, IShowcaseService
    {
        // Upper bound on the stored seen IDs; MarkSeen drops the oldest beyond it.
        const int MaxSeenItemIds = 200;

        ShowcaseItem _featuredItem;

        public ShowcaseService(IShowcaseContentCache cache, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
            Cache = cache;
        }

        #region IShowcaseService

        public IObservableList<ShowcaseItem> Items { get; } = new ObservableList<ShowcaseItem>();

        public async Task<bool> Refresh(CancellationToken token = default)
        {
            if (!Globals.HasFeature(Feature.Showcase_Online))
                return false;

            if (!NetworkHelper.IsNetworkConnected())
                return false;

            try
            {
                string os = Globals.Platform.Target.GetOsName(true);
                string url = Web.WebServiceAddress.Rebase(string.Format(Properties.Resources.App_ShowcaseUri, os));
                // The tick count makes each request URL unique, so an HTTP cache keyed on the URL
                // can't answer with an earlier copy.
                url += $"?dc={DateTime.Now.Ticks}";

                string destinationPath = Path.GetTempFileName();
                ExecutionStatus status = new(token);

                await OblaRoContext.FileManager.DownloadFile(url, destinationPath, 10, status);

                string json = File.ReadAllText(destinationPath);

                // Parsing comes before saving, so only text that yields a non-null config replaces
                // the cached feed.
                ShowcaseConfig config = new JsonSerializer().DeserializeObject<ShowcaseConfig>(json);

                if (config is null)
                    return false;

                Cache.SaveFeed(json);
                Apply(config);

                return true;
            }
            catch (DownloadException)
            {
                // Connection may have dropped, or the device couldn't reach the server.
            }
            catch (OperationCanceledException)
            {
                // Job was cancelled.
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to refresh showcase feed.", LogAspect.FileIO, ex.ToString());
            }

            // Download, cancellation and parse failures all end here with false, leaving the
            // cached feed untouched.
            return false;
        }

        public bool LoadFromCache()
        {
            if (!Globals.HasFeature(Feature.Showcase_Online))
                return false;

            try
            {
                if (!Cache.TryGetFeed(out string json))
                    return false;

                ShowcaseConfig config = new JsonSerializer().DeserializeObject<ShowcaseConfig>(json);

                if (config is null)
                    return false;

                Apply(config);

                // Returns HasContent rather than true, so a cached feed whose items are all
                // filtered out reports false.
                return HasContent;
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to load cached showcase feed.", LogAspect.FileIO, ex.ToString());
                return false;
            }
        }

        public void MarkSeen(string itemId)
        {
            if (String.IsNullOrWhiteSpace(itemId))
                return;

            IndexedList<string> seenIds = OblaRoContext.AppSettings.Showcase.SeenItemIds;

            // Duplicates are ignored, so each ID's position reflects when it was first seen.
            if (seenIds.Contains(itemId))
                return;

            // With 200 IDs stored, adding a 201st removes index 0, the earliest one added.
            seenIds.Add(itemId);

            // Bound the list, dropping the oldest entries first.
            while (seenIds.Count > MaxSeenItemIds)
                seenIds.RemoveAt(0);
        }

        public Task<string> GetMediaPath(ShowcaseItem item, IExecutionStatus status = null)
        {
            // Missing media is an error, whereas a missing thumbnail just yields null.
            if (String.IsNullOrWhiteSpace(item.MediaUri))
                throw new InvalidOperationException($"Showcase item '{item.Id}' has no media.");

            // Local files are used directly.
            if (File.Exists(item.MediaUri))
                return Task.FromResult(item.MediaUri);

            // A failed download faults the returned task, and that fault reaches the caller.
            return Cache.GetContent(item.MediaUri, status);
        }

        public async Task<string> GetThumbnailPath(ShowcaseItem item)
        {
            if (String.IsNullOrWhiteSpace(item.ThumbnailUri))
                return null;

            if (File.Exists(item.ThumbnailUri))
                return item.ThumbnailUri;

            // Thumbnails are best-effort: a missing image shouldn't block playback.
            try
            {
                return await Cache.GetContent(item.ThumbnailUri);
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to fetch showcase thumbnail.", LogAspect.FileIO, ex.ToString());
                return null;
            }
        }

        #endregion

        #region Members

        protected IShowcaseContentCache Cache { get; }

        public ShowcaseItem FeaturedItem
        {
            get => _featuredItem;
            private set
            {
                // The change event fires only when SetProperty reports that the value changed.
                if (!Notifier.SetProperty(ref _featuredItem, value))
                    return;

                OnPropertyChanged(nameof(FeaturedItem));
            }
        }

        public bool HasContent => Items.Count > 0;

        void Apply(ShowcaseConfig config)
        {
            // Higher Priority comes first; ties go to the newest PublishedValue, and undated items
            // count as DateTime.MinValue, so they sort last among equals.
            List<ShowcaseItem> items = config.Items
                .Where(IsCompatible)
                .OrderByDescending(i => i.Priority)
                .ThenByDescending(i => i.PublishedValue ?? DateTime.MinValue)
                .ToList();

            Items.SetItems(items);
            FeaturedItem = SelectFeatured(items);

            // HasContent is derived from Items, so its change is raised by hand after every apply.
            OnPropertyChanged(nameof(HasContent));
        }

        protected bool IsCompatible(ShowcaseItem item)
        {
            if (String.IsNullOrWhiteSpace(item.Id) || String.IsNullOrWhiteSpace(item.Title))
                return false;

            if (!item.KindValue.HasValue || !IsPublished(item) || !IsCompatiblePlatform(item) || !IsCompatibleSku(item))
                return false;

            return IsCompatibleVersion(item);
        }

        protected static bool IsPublished(ShowcaseItem item)
        {
            DateTime now = DateTime.UtcNow;

            // A missing date leaves that side of the window open; an item published exactly now
            // passes, and one expiring exactly now does not.
            if (item.PublishedValue is DateTime published && published > now)
                return false;

            if (item.ExpiresValue is DateTime expires && expires <= now)
                return false;

            return true;
        }

        protected static bool IsCompatiblePlatform(ShowcaseItem item)
        {
            // A null Platform matches every runtime; otherwise the runtime name must match,
            // ignoring case.
            if (item.Platform is null)
                return true;

            string platform = Globals.Platform.Runtime.GetName(true);

            return platform.Equals(item.Platform, StringComparison.OrdinalIgnoreCase);
        }

        protected static bool IsCompatibleSku(ShowcaseItem item)
        {
            return item.Sku is null || Globals.Sku.IsNameMatch(item.Sku);
        }

        protected bool IsCompatibleVersion(ShowcaseItem item)
        {
            try
            {
                Version version = ToFullVersion(OblaRoContext.Version);

                if (item.MinVersion is not null && new Version(item.MinVersion) > version)
                    return false;

                if (item.MaxVersion is not null && ToFullVersion(new Version(item.MaxVersion)) < version)
                    return false;

                return true;
            }
            catch (Exception)
            {
                // Malformed version text excludes the item instead of aborting Apply.
                return false;
            }
        }

        static Version ToFullVersion(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        ShowcaseItem SelectFeatured(IReadOnlyList<ShowcaseItem> items)
        {
            ShowcaseSettings settings = OblaRoContext.AppSettings.Showcase;
            IReadOnlyArray<string> seen = settings.SeenItemIds.ReadOnly;

            // Unseen items sort ahead of seen ones, then by priority and date. The final
            // case-insensitive Id key makes ties resolve the same way each time.
            List<ShowcaseItem> candidates = items
                .Where(i => i.IsFeatured)
                .OrderBy(i => seen.Contains(i.Id) ? 1 : 0)
                .ThenByDescending(i => i.Priority)
                .ThenByDescending(i => i.PublishedValue ?? DateTime.MinValue)
                .ThenBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (candidates.Count == 0)
                return null;

            // Avoid featuring the same item twice in a row.
            ShowcaseItem selected = candidates.FirstOrDefault(i => i.Id != settings.LastFeaturedItemId)
                ?? candidates[0];

            // Stored in settings so the next Apply skips it; with a single candidate,
            // candidates[0] picks it again. For example, with candidates A and B and A featured
            // last, B is chosen, and the next Apply returns to A.
            settings.LastFeaturedItemId = selected.Id;

            return selected;
        }

        #endregion
    }
}
