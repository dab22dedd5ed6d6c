using OblaRo.Drawing;

namespace OblaRo.Models
{
    /// <summary>
    /// Represents a label that can be associated with a media record such as video or images.
    /// </summary>
    public readonly struct Tag : IHasColor, IEquatable<Tag>
    {
        /// <summary>
        /// Serialized form of a tag with neither name nor color; TryParse maps it back to Empty.
        /// </summary>
        private static readonly string EmptyTag = "{Empty Tag}";

        /// <summary>
        /// CleanName replaces both delimiters in names, so serialized text splits unambiguously.
        /// </summary>
        private const char NameColorDelimiter = ':';
        private const char MultiTagDelimiter = ';';

        /// <summary>
        /// Initializes a new instance of the <see cref="Tag"/> struct.
        /// </summary>
        public Tag()
        {
            Name = string.Empty;
            Color = Colors.Transparent;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Tag" /> struct.
        /// </summary>
        /// <param name="name">Gets the name of the tag.</param>
        public Tag(string? name)
        {
            Name = CleanName(name!);
            Color = Colors.Transparent;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Tag"/> struct.
        /// </summary>
        /// <param name="color">Gets the associated with the tag.</param>
        public Tag(Color color)
            : this(color.Hex, color)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Tag"/> struct.
        /// </summary>
        /// <param name="name">Gets the name of the tag.</param>
        /// <param name="color">Gets the associated with the tag.</param>
        public Tag(string? name, Color color)
        {
            Name = CleanName(name!);
            Color = color;
        }

        /// <summary>
        /// Constructs a tag from a serialized string.
        /// </summary>
        public static bool TryParse(string s, out Tag tag)
        {
            // Null, empty or whitespace input fails and yields a default tag.
            if (string.IsNullOrWhiteSpace(s))
            {
                tag = new Tag();
                return false;
            }

            if (s == EmptyTag)
            {
                tag = Empty;
            }
            else
            {
                // Splitting at the last colon keeps earlier colons in the name; for "A:B:hex" the
                // name "A:B" is cleaned to "A_B".
                int separationPos = s.LastIndexOf(NameColorDelimiter);
                // The colon must not be last and the text after it must parse as a color;
                // otherwise the whole string is tried as a color, then as a name.
                if (separationPos > -1
                    && separationPos < s.Length - 1
                    && Color.TryParse(s.Substring(separationPos + 1), out Color color))
                {
                    tag = new Tag(s.Substring(0, separationPos), color);
                }
                else if (Color.TryParse(s, out Color colorOnlyResult))
                {
                    // A bare color also becomes the name, so this tag formats as "hex:hex".
                    tag = new Tag(colorOnlyResult);
                }
                else
                {
                    tag = new Tag(s);
                }
            }

            // Any non-whitespace input succeeds; text that is not a color becomes a name.
            return true;
        }

        /// <summary>
        /// Attempts to Parse a <see cref="string"/> and return a <see cref="List{T}">List&lt;Tag&gt;</see> if successful; otherwise, returns false.
        /// </summary>
        /// <param name="s">A string containing one or more tags to parse. Multiple tags should be delimited with a <see cref="MultiTagDelimiter"/>.</param>
        /// <param name="tags">On success, gets the parsed <see cref="List{T}">List&lt;Tag&gt;</see>.</param>
        /// <returns>True is successful; otherwise, false.</returns>
        public static bool TryParseEach(string? s, out List<Tag> tags)
        {
            // tags is never null, even on failure.
            tags = [];

            if (string.IsNullOrWhiteSpace(s))
                return false;

            // Empty entries such as from ";;" are dropped, but whitespace-only entries remain and
            // make the whole parse fail.
            string[] split = s!.Split(MultiTagDelimiter, StringSplitOptions.RemoveEmptyEntries);
            if (split is { Length: > 0 })
            {
                foreach (var item in split)
                {
                    // One bad entry fails the whole list; tags then holds only the entries before
                    // it.
                    if (TryParse(item, out Tag result))
                        tags.Add(result);
                    else
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes invalid characters from the name.
        /// </summary>
        public static string CleanName(string name)
        {
            // For example, "a:b;c" becomes "a_b_c".
            return name.Replace(NameColorDelimiter, '_').Replace(MultiTagDelimiter, '_');
        }

        /// <summary>
        /// Converts the <see cref="Tag"/> collection to its equivalent string representation.
        /// </summary>
        public static string ToString(IReadOnlyList<Tag> tags)
            => string.Join(MultiTagDelimiter, tags);

        public override string ToString()
        {
            // A name with a color formats as "Name:hex", which TryParse splits at the last colon.
            if (HasName && HasColor)
                return $"{Name}{NameColorDelimiter}{Color.Hex}";

            if (HasName)
                return Name;

            if (HasColor)
                return Color.Hex;

            // With neither name nor color the EmptyTag text is used, so an empty tag still
            // round-trips.
            return EmptyTag;
        }

        public override int GetHashCode() => HashCode.Combine(Name, Color);
        public override bool Equals(object? obj) => obj is Tag t && Equals(t);
        /// <summary>
        /// Equality compares the formatted text, so tags that format the same are equal.
        /// </summary>
        public bool Equals(Tag other) => ToString() == other.ToString();

        public static bool operator ==(Tag left, Tag right) => left.Equals(right);
        public static bool operator !=(Tag left, Tag right) => !left.Equals(right);

        public static Tag Empty { get; } = new Tag();

        /// <summary>
        /// Gets a value indicating whether the <see cref="Name"/> property has a value.
        /// </summary>
        public bool HasName => !string.IsNullOrEmpty(Name);

        /// <summary>
        /// Gets a value indicating whether the <see cref="Color"/> property has a value.
        /// </summary>
        public bool HasColor => Color != Colors.Transparent;

        /// <summary>
        /// Gets a value indicating whether the instance is empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Name) && Color == Colors.Transparent;

        /// <summary>
        /// Gets the name of the tag.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the color associated with the tag.
        /// </summary>
        public Color Color { get; }
    }

    /// <summary>
    /// A helper class for dealing with collections of <see cref="Tag"/> and it's string representation.
    /// </summary>
    public class Tags : ObservableBase, IReadOnlyList<Tag>
    {
        private string? _text;
        /// <summary>
        /// Starts with no tags and null Text.
        /// </summary>
        private IReadOnlyList<Tag> _tags = Array.Empty<Tag>();

        // Removes all tags from the instance.
        public void Clear() => SetTagsInternal(Array.Empty<Tag>(), true);

        /// <summary>
        /// Sets the current tags from items. Updates the <see cref="Text"/> to the equivalent string representation.
        /// </summary>
        /// <param name="item">The item.</param>
        public void SetItems(Tag item) => SetTagsInternal([item], true);

        /// <summary>
        /// Sets the current tags from items. Updates the <see cref="Text"/> to the equivalent string representation.
        /// </summary>
        /// <param name="items">The items.</param>
        public void SetItems(IReadOnlyList<Tag> items) => SetTagsInternal(items, true);

        private void SetTagsInternal(IReadOnlyList<Tag> tags, bool updateTagsText)
        {
            _tags = tags;

            // Setting Text re-parses the string, so _tags ends up as the parsed list rather than
            // the list passed in.
            if (updateTagsText)
                Text = Tag.ToString(tags);

            // Raise property changes
            OnPropertyChanged(nameof(First));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(Count));
        }

        #region IEnumerable, IReadOnlyList<Tag> Implementation

        public IEnumerator<Tag> GetEnumerator() => _tags.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion IEnumerable, IReadOnlyList<Tag> Implementation

        #region Public Properties

        /// <summary>
        /// Gets or sets the tag string.
        /// </summary>
        public string? Text
        {
            get => _text;
            set
            {
                // Stops here when Set reports no change; text that fails to parse is kept as given
                // but leaves no tags.
                if (!PropertyHelper.Set(ref _text, value))
                    return;

                // Update tags
                if (Tag.TryParseEach(Text, out List<Tag> tagsResult))
                    SetTagsInternal(tagsResult, false);
                else
                    SetTagsInternal(Array.Empty<Tag>(), false);

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null rather than Tag.Empty when there are no tags.
        /// </summary>
        public Tag? First => _tags.Count > 0 ? _tags[0] : null;
        public bool IsEmpty => Count == 0;
        public int Count => _tags.Count;

        public Tag this[int index] => _tags[index];

        #endregion Public Properties
    }
}
