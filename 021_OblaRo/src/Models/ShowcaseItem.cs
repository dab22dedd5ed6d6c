using System;
using System.Globalization;
using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// One row in the showcase catalogue.
    /// </summary>
    public class ShowcaseItem : SerializableObject<ShowcaseItem>
    {
        /// <summary>
        /// Every showcase item passes the default DataObjectType to the base.
        /// </summary>
        public ShowcaseItem() : base(default(DataObjectType))
        {
        }

        /// <summary>
        /// The base fields are registered first and this type's fields are added after them.
        /// </summary>
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Field names are the stored keys, so renaming a string here breaks reading of
            // catalogues already saved. Tags is stored as its Text form and written back into the
            // existing instance.
            fields.ForType<ShowcaseItem>()
                  .Add<string>("Id", r => r.Id, (r, v) => r.Id = v)
                  .Add<string>("Kind", r => r.Kind, (r, v) => r.Kind = v)
                  .Add<string>("Title", r => r.Title, (r, v) => r.Title = v)
                  .Add<string>("Subtitle", r => r.Subtitle, (r, v) => r.Subtitle = v)
                  .Add<string>("Body", r => r.Body, (r, v) => r.Body = v)
                  .Add<string>("ThumbnailUri", r => r.ThumbnailUri, (r, v) => r.ThumbnailUri = v)
                  .Add<string>("MediaUri", r => r.MediaUri, (r, v) => r.MediaUri = v)
                  .Add<long>("MediaSizeBytes", r => r.MediaSizeBytes, (r, v) => r.MediaSizeBytes = v)
                  .Add<double>("DurationSeconds", r => r.DurationSeconds, (r, v) => r.DurationSeconds = v)
                  .Add<string>("ArticleUri", r => r.ArticleUri, (r, v) => r.ArticleUri = v)
                  .Add<string>("HelpTopic", r => r.HelpTopic, (r, v) => r.HelpTopic = v)
                  .Add<bool>("IsFeatured", r => r.IsFeatured, (r, v) => r.IsFeatured = v)
                  .Add<int>("Priority", r => r.Priority, (r, v) => r.Priority = v)
                  .Add<string>("Published", r => r.Published, (r, v) => r.Published = v)
                  .Add<string>("Expires", r => r.Expires, (r, v) => r.Expires = v)
                  .Add<string>("Platform", r => r.Platform, (r, v) => r.Platform = v)
                  .Add<string>("Sku", r => r.Sku, (r, v) => r.Sku = v)
                  .Add<string>("MinVersion", r => r.MinVersion, (r, v) => r.MinVersion = v)
                  .Add<string>("MaxVersion", r => r.MaxVersion, (r, v) => r.MaxVersion = v)
                  .Add<string>("Tags", r => r.Tags.Text, (r, v) => r.Tags.Text = v);
        }

        public string Id { get; set; }

        /// <summary>
        /// Kind of the item as a string; see <see cref="KindValue"/> for
        /// the parsed form.
        /// </summary>
        public string Kind { get; set; }

        public string Title { get; set; }

        public string Subtitle { get; set; }

        public string Body { get; set; }

        public string ThumbnailUri { get; set; }

        public string MediaUri { get; set; }

        /// <summary>
        /// Zero is both the default and what is kept when the size is not in the data.
        /// </summary>
        public long MediaSizeBytes { get; set; }

        public double DurationSeconds { get; set; }

        public string ArticleUri { get; set; }

        public string HelpTopic { get; set; }

        public bool IsFeatured { get; set; }

        public int Priority { get; set; }

        /// <summary>
        /// Held as text so that a malformed date does not fail deserialization. PublishedValue
        /// gives the parsed form.
        /// </summary>
        public string Published { get; set; }

        public string Expires { get; set; }

        public string Platform { get; set; }

        public string Sku { get; set; }

        public string MinVersion { get; set; }

        public string MaxVersion { get; set; }

        /// <summary>
        /// Parsed view of <see cref="Kind"/>. Returns null for
        /// unrecognised kinds so callers can decide how to degrade.
        /// </summary>
        public ShowcaseItemKind? KindValue
        {
            get
            {
                // TryParse also accepts numeric strings, so "7" yields (ShowcaseItemKind)7 even
                // when no member has that value. A null or empty Kind gives null.
                return Enum.TryParse<ShowcaseItemKind>(Kind, ignoreCase: true, out var kind)
                    ? kind
                    : (ShowcaseItemKind?)null;
            }
        }

        /// <summary>
        /// The nullable UTC publish time.
        /// </summary>
        public DateTime? PublishedValue => ParseUtc(Published);

        /// <summary>
        /// The nullable UTC expiry.
        /// </summary>
        public DateTime? ExpiresValue => ParseUtc(Expires);

        /// <summary>
        /// Duration formatted as a <see cref="TimeSpan"/>; null when the
        /// underlying value is zero or negative.
        /// </summary>
        public TimeSpan? DurationValue
        {
            get
            {
                // Zero counts as no duration, so a missing stored value is not shown as a
                // zero-length clip. TimeSpan.FromSeconds throws on NaN or on values beyond the
                // TimeSpan range.
                return DurationSeconds > 0
                    ? TimeSpan.FromSeconds(DurationSeconds)
                    : (TimeSpan?)null;
            }
        }

        private static DateTime? ParseUtc(string value)
        {
            // With AssumeUniversal, a string with no zone counts as UTC, and AdjustToUniversal
            // turns an offset into UTC. For example "2024-05-01T10:00:00+02:00" parses as 08:00
            // UTC. A null, empty or unparseable value gives null, not an exception.
            return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed)
                ? parsed
                : (DateTime?)null;
        }

        // Auto-initialised so bindings never need to null-check first.
        // The serialised string is assigned into the existing instance.
        public Tags Tags { get; } = new Tags();
    }
}
