using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

using OblaRo.Spatial;

namespace OblaRo.Dto.Graphics
{

    /// <summary>
    /// Utility logic for serialization and parsing.
    /// </summary>
    public static class ObsidianXml
    {
        /// <summary>
        /// Gets the XML namespace URI for all types.
        /// </summary>
        public const string Namespace = "urn:oblaro:graphics:1";

        /// <summary>
        /// Returns a culture-independent string value formatted using Float.ToString(R)
        /// </summary>
        public static string Format(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses a culture-independent floating-point value.
        /// </summary>
        /// <param name="value">The string value to parse.</param>
        /// <param name="result">The resulting floating-point value.</param>
        /// <returns>true if the parsing was successful; otherwise false.</returns>
        public static bool TryParse(string?value, out float result) =>
            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);

        /// <summary>
        /// Formats an extent as a comma-delimited string.
        /// </summary>
        public static string Format(Extent e) => $"{Format(e.X)},{Format(e.Y)},{Format(e.Width)},{Format(e.Height)}";

        /// <summary>
        /// Parses a comma-delimited extent string.
        /// </summary>
        public static bool TryParseExtent(string?value, out Extent extent)
        {
            // The out value is reset first so callers never see a partial extent when parsing
            // fails.
            extent = default;
            var p = value?.Split(',');
            // The string needs exactly four comma-separated invariant-culture floats in the order
            // x, y, width, height. For example, "0,0,1.5,2" gives an extent at the origin, 1.5
            // wide and 2 high. A missing or extra field rejects the whole string.
            if (p is null || p.Length != 4 || !TryParse(p[0], out var x) || !TryParse(p[1], out var y) || !TryParse(p[2], out var w) || !TryParse(p[3], out var h))
            {
                return false;
            }
            extent = new Extent(x, y, w, h);
            return true;
        }

        /// <summary>
        /// Formats a collection of extents into a flat semicolon-delimited string.
        /// </summary>
        public static string FormatExtents(IEnumerable<Extent> extents) => string.Join(";", extents.Select(Format));

        /// <summary>
        /// Parses a flat semicolon-delimited extents list into an immutable array.
        /// </summary>
        public static bool TryParseExtents(string?value, out ImmutableArray<Extent> extents)
        {
            extents = ImmutableArray<Extent>.Empty;
            // Null, empty or whitespace-only input returns false rather than an empty array, so
            // callers can tell "no extents" apart from a valid list.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            var b = ImmutableArray.CreateBuilder<Extent>();
            // Each ';'-separated item must be a full extent. One bad item, or a trailing ';' that
            // leaves an empty item, fails the whole list and leaves the output empty.
            foreach (var part in value.Split(';'))
            {
                if (!TryParseExtent(part, out var e))
                {
                    return false;
                }
                b.Add(e);
            }
            // The output is set only after every item has parsed, so a failure part-way through
            // never exposes a partial list.
            extents = b.ToImmutable();
            return extents.Length > 0;
        }

        /// <summary>
        /// Formats a size as a comma-delimited string.
        /// </summary>
        public static string Format(Size s) => Format(s.Width) + "," + Format(s.Height);

        /// <summary>
        /// Parses a comma-delimited size string.
        /// </summary>
        public static bool TryParseSize(string?value, out Size size)
        {
            size = default;
            var p = value?.Split(',');
            if (p is null || p.Length != 2 || !TryParse(p[0], out var w) || !TryParse(p[1], out var h))
            {
                return false;
            }
            size = new Size(w, h);
            return true;
        }

        /// <summary>
        /// Formats a range as a comma-delimited string.
        /// </summary>
        public static string Format(Range r) => Format(r.Begin) + "," + Format(r.End);

        /// <summary>
        /// Parses a comma-delimited range string.
        /// </summary>
        public static bool TryParseRange(string?value, out Range range)
        {
            range = default;
            var p = value?.Split(',');
            // A range is rejected when Begin is greater than End. "2,5" parses, but "5,2" returns
            // false and leaves the default range. Equal bounds such as "3,3" are accepted.
            if (p is null || p.Length != 2 || !TryParse(p[0], out var b) || !TryParse(p[1], out var e) || b > e)
            {
                return false;
            }
            range = new Range(b, e);
            return true;
        }

        /// <summary>
        /// Formats a point as a comma-delimited string.
        /// </summary>
        public static string Format(Point p) => Format(p.X) + "," + Format(p.Y);

        /// <summary>
        /// Formats a collection of points into a space-delimited string.
        /// </summary>
        public static string FormatPoints(IEnumerable<Point> points) => string.Join(" ", points.Select(Format));

        /// <summary>
        /// Parses an enumeration value from its string representation.
        /// </summary>
        public static TEnum ParseEnum<TEnum>(string?value, TEnum fallback)
            where TEnum : struct =>
            Enum.TryParse<TEnum>(value, out var result) ? result : fallback;
        /// <summary>
        /// Computes a cache-invalidation fingerprint for the structural components of a <see cref="Drawing.TreatmentDto"/>.
        /// Generates a SHA-256 hash over layout, shape, text, ids, and indices.
        /// </summary>
        /// <param name="dto">The treatment data transfer object to calculate the fingerprint from.</param>
        /// <returns>An uppercase hexadecimal representation of the hash.</returns>
        public static string ComputeV4Fingerprint(Drawing.TreatmentDto dto)
        {
            var sb = new StringBuilder();

            // 1. Serialize the layout structure
            AppendLayout(dto.ParentLayout);
            // Two layouts are written in a fixed order: parent first, then media. Swapping them,
            // or adding fields, changes every fingerprint, so stored fingerprints would no longer
            // match.
            AppendLayout(dto.Media?.Layout);

            // Missing values are written as empty text, or as -1 for Index and Count. Brackets and
            // '|' separators keep field positions fixed, so a null in one field cannot shift into
            // the next.
            void AppendLayout(Drawing.LayoutDto? layout)
            {
                sb.Append('[').Append(layout?.Type).Append('|')
                  .Append(layout?.FitRange?.NormalizedBounds?.HasValue == true ? layout.FitRange.NormalizedBounds.Value.ToString() : null).Append('|')
                  .Append(layout?.Index?.HasValue == true ? layout.Index.Value : -1).Append('|')
                  .Append(layout?.Count?.HasValue == true ? layout.Count.Value : -1).Append(']');
            }

            // 2. Serialize media shape
            sb.Append('|').Append(dto.Media?.Shape?.Type).Append('|').Append(dto.Media?.Shape?.Path);

            // 3. Serialize annotations
            foreach (var ann in dto.Annotations ?? Array.Empty<Drawing.AnnotationDto>())
            {
                // Each annotation starts on its own line, so the count and order of annotations
                // both affect the hash. Reordering annotations changes the fingerprint even when
                // their contents are the same.
                sb.Append('\n');
                sb.Append(ann.Type).Append('|')
                  .Append(ann.Id).Append('|')
                  .Append(ann.ZIndex).Append('|')
                  .Append(ann.Shape?.Type).Append('|')
                  .Append(ann.Shape?.Path).Append('|')
                  .Append(ann.Text?.HasValue == true ? ann.Text.Value : null);
            }

            // 4. Compute SHA-256 digest
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            // Convert.ToHexString returns uppercase hex, so 32 SHA-256 bytes become a 64-character
            // string. Any comparison against stored fingerprints must use the same case.
            return Convert.ToHexString(bytes);
        }

    }
}
