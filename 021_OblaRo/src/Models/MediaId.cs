/*
 * Identifies media in a hierarchy of up to four levels: a text Id for level 1 plus integer barcode
 * numbers for levels 2 to 4, written with dots, as in "AB.3.9". Values are built from records,
 * where a child copies its ancestors' parts and fills its own level, or directly from parts.
 * TryParse and SplitOnSeparators turn text back into parts. Equality and ordering are delegated to
 * MediaIdComparer, and SortId is derived from Id by BarcodeHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;

namespace OblaRo.Models;

public readonly struct MediaId : IComparable<MediaId>, IEquatable<MediaId>
{
    /// <summary>
    /// This replaces dots when the whole input must stay a single level-1 Id.
    /// </summary>
    private const char SeparatorReplacement = '_';
    public const char Separator = '.';

    public static readonly char[] AllowedInId = { '-', '_' };
    private static readonly string EmptyL1Id = "0";

    /// <summary>
    /// These placeholders use Id "0" and have Levels 1 to 4, so IsEmpty is false for them. IsEmpty
    /// holds only when Level is 0, as for default(MediaId).
    /// </summary>
    public static MediaId EmptyL1 { get; } = new MediaId(EmptyL1Id);

    public static MediaId EmptyL2 { get; } = new MediaId(EmptyL1Id, 0);

    public static MediaId EmptyL3 { get; } = new MediaId(EmptyL1Id, 0, 0);

    public static MediaId EmptyL4 { get; } = new MediaId(EmptyL1Id, 0, 0, 0);

    public MediaId(IMediaRecord record)
    {
        // An orphan or wrongly parented child falls back to a placeholder parent one level up. For
        // example, an L3 with BarcodeId 5 and no parent becomes "0.0.5". A parent's MediaId is
        // itself built the same way, so the whole chain is walked.
        this = record switch
        {
            IL1Media l1 => new(l1),
            IL2Media l2 => new(l2, l2.Parent is IL1Media l1 ? l1.MediaId : EmptyL1),
            IL3Media l3 => new(l3, l3.Parent is IL2Media l2 ? l2.MediaId : EmptyL2),
            IL4Media l4 => new(l4, l4.Parent is IL3Media l3 ? l3.MediaId : EmptyL3),
            _ => EmptyL1
        };
    }

    public MediaId(IL1Media record)
    {
        Id = record.Id ?? EmptyL1Id;
        SortId = BarcodeHelper.GenerateSortableId(Id);
        L2BarcodeId = L3BarcodeId = L4BarcodeId = 0;
        Level = 1;
    }

    /// <summary>
    /// Id, SortId and the parent's numbers are copied, then the number for this record's level is
    /// replaced. For example, parent "AB.3" plus an L3 with BarcodeId 9 gives "AB.3.9". An
    /// unrecognised record sets Level 0 before the guard is hit.
    /// </summary>
    public MediaId(IChildMediaRecord record, MediaId parentMediaId)
    {
        Id = parentMediaId.Id;
        SortId = parentMediaId.SortId;

        switch (record)
        {
            case IL2Media:
                Level = 2;
                break;
            case IL3Media:
                Level = 3;
                break;
            case IL4Media:
                Level = 4;
                break;
            default:
                Level = 0;
                Guard.ThrowUnexpected();
                break;
        }

        L2BarcodeId = record is IL2Media l2 ? l2.BarcodeId : parentMediaId.L2BarcodeId;
        L3BarcodeId = record is IL3Media l3 ? l3.BarcodeId : parentMediaId.L3BarcodeId;
        L4BarcodeId = record is IL4Media l4 ? l4.BarcodeId : parentMediaId.L4BarcodeId;
    }

    public MediaId(string l1) : this(l1, Array.Empty<int>())
    {
    }

    public MediaId(string l1, int l2) : this(l1, new[] { l2 })
    {
    }

    public MediaId(string l1, int l2, int l3) : this(l1, new[] { l2, l3 })
    {
    }

    public MediaId(string l1, int l2, int l3, int l4) : this(l1, new[] { l2, l3, l4 })
    {
    }

    /// <summary>
    /// The public constructors pass zero to three numbers, so Level ends up between 1 and 4.
    /// </summary>
    private MediaId(string l1, params int[] childLevels)
    {
        Id = l1 ?? "0";
        SortId = BarcodeHelper.GenerateSortableId(Id);

        L2BarcodeId = childLevels.Length >= 1 ? childLevels[0] : 0;
        L3BarcodeId = childLevels.Length >= 2 ? childLevels[1] : 0;
        L4BarcodeId = childLevels.Length >= 3 ? childLevels[2] : 0;
        Level = childLevels.Length + 1;
    }

    public bool IsEmpty => Level == 0;

    public string SortId { get; }

    public string Id { get; }

    public int Level { get; }

    public int L2BarcodeId { get; }

    public int L3BarcodeId { get; }

    public int L4BarcodeId { get; }

    /// <summary>
    /// A Level outside 1 to 4, such as default's 0, prints as an empty string.
    /// </summary>
    public override string ToString()
    {
        return Level switch
        {
            1 => Id,
            2 => $"{Id}.{L2BarcodeId}",
            3 => $"{Id}.{L2BarcodeId}.{L3BarcodeId}",
            4 => $"{Id}.{L2BarcodeId}.{L3BarcodeId}.{L4BarcodeId}",
            _ => string.Empty
        };
    }

    public override bool Equals(object obj)
    {
        return obj is MediaId mediaId && Equals(mediaId);
    }

    public override int GetHashCode()
    {
        // The numbers and Level are shifted by 0, 5, 10 and 15 bits before being XORed into the
        // SortId hash.
        var hash = SortId.GetHashCode();
        var otherHashes = new[]
        {
            L2BarcodeId,
            L3BarcodeId,
            L4BarcodeId,
            Level
        };

        for (var i = 0; i < otherHashes.Length; i++)
        {
            hash ^= otherHashes[i].GetHashCode() >> (i * 5);
        }

        return hash;
    }

    public int CompareTo(MediaId other)
    {
        return MediaIdComparer.Default.Compare(this, other);
    }

    public bool Equals(MediaId other)
    {
        return MediaIdComparer.Default.Equals(this, other);
    }

    /// <summary>
    /// This truncates to a shallower level, so "AB.3.9".Reduce(2) gives "AB.3". A maxLevel that is
    /// at least Level, or below 1, returns this unchanged.
    /// </summary>
    public MediaId Reduce(int maxLevel)
    {
        if (maxLevel < Level)
        {
            switch (maxLevel)
            {
                case 1:
                    return new(Id);

                case 2:
                    return new(Id, L2BarcodeId);

                case 3:
                    return new(Id, L2BarcodeId, L3BarcodeId);

                case 4:
                    return new(Id, L2BarcodeId, L3BarcodeId, L4BarcodeId);
            }
        }

        return this;
    }

    public static bool TryParse(string mediaId, out MediaId value)
    {
        return TryParse(mediaId, MediaIdParseOption.None, out value);
    }

    public static bool TryParse(string mediaId, MediaIdParseOption options, out MediaId value)
    {
        // A failed parse leaves EmptyL1 (Level 1), not default.
        value = EmptyL1;

        if (string.IsNullOrWhiteSpace(mediaId))
        {
            return false;
        }

        mediaId = mediaId.Trim();
        string[] parts;

        // ReplaceSeparatorsWithUnderscores takes precedence over ForceL1Media. Both keep the whole
        // text as level 1, so "AB.3" becomes Id "AB_3" or "AB.3" respectively.
        if (options.HasFlag(MediaIdParseOption.ReplaceSeparatorsWithUnderscores))
        {
            parts = new[] { mediaId.Replace(Separator, SeparatorReplacement) };
        }
        else if (options.HasFlag(MediaIdParseOption.ForceL1Media))
        {
            parts = new[] { mediaId };
        }
        else
        {
            parts = SplitOnSeparators(mediaId.TrimEnd(Separator), 4, 1);
        }

        // Input made only of dots trims to an empty string and splits to nothing.
        if (parts.Length == 0)
        {
            return false;
        }

        if (options.HasFlag(MediaIdParseOption.ConvertToUppercase))
        {
            parts[0] = parts[0].ToUpper();
        }

        // These options touch only the level-1 part, so they never affect the numbers.
        if (options.HasFlag(MediaIdParseOption.RemoveInvalidCharacters))
        {
            parts[0] = RemoveInvalidIdChars(parts[0]);
        }

        try
        {
            // The part count sets the level. The numeric parts from SplitOnSeparators were already
            // parsed once and re-formatted.
            switch (parts.Length)
            {
                case 1:
                    value = new(parts[0]);

                    return true;

                case 2:
                    value = new(parts[0], int.Parse(parts[1]));

                    return true;

                case 3:
                    value = new(parts[0], int.Parse(parts[1]), int.Parse(parts[2]));

                    return true;

                case 4:
                    value = new(parts[0], int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));

                    return true;
            }
        }
        catch (FormatException)
        {
        }

        return false;
    }

    /// <summary>
    /// The conversion is all or nothing: the first null or unparsable entry returns false, and
    /// values stays empty.
    /// </summary>
    public static bool TryParseEach(ICollection<string> mediaIds, out IReadOnlyArray<MediaId> values)
    {
        values = ReadOnlyArray<MediaId>.Empty;

        if (mediaIds == null)
        {
            return false;
        }

        var list = new List<MediaId>(mediaIds.Count);

        foreach (var mediaId in mediaIds)
        {
            if (!TryParse(mediaId, out var id))
            {
                return false;
            }

            list.Add(id);
        }

        values = list.AsReadOnlyArray();

        return true;
    }

    /// <summary>
    /// Working from the right, "1.2.3.4.5" collects 5, 4 and 3, then joins the rest into "1.2",
    /// giving ["1.2","3","4","5"]. "V1.xyz.1.2" stops at "xyz", giving ["V1.xyz","1","2"]. An
    /// all-numeric first segment goes through int, so "007.3" yields ["7","3"].
    /// </summary>
    public static string[] SplitOnSeparators(string mediaId, int maxLevel = 4, int minLevel = 1)
    {
        if (mediaId == null || string.IsNullOrWhiteSpace(mediaId))
        {
            return Array.Empty<string>();
        }

        // From the right-hand side, select groups of 3 numbers.
        // Start at the right so that name prefixes like "V1.xyz.1" are included (where the first number, if present,
        // is included as part of the name).

        var parts = mediaId.Split(Separator);
        var result = new List<string>();

        for (var i = parts.Length - 1; i >= 0; i--)
        {
            var isValidNumber = int.TryParse(parts[i], out var number);
            var numberCountMet = result.Count == 3;

            if (!isValidNumber || numberCountMet)
            {
                result.Add(JoinWithSeparators(parts.Take(i + 1)));

                break;
            }

            result.Add(number.ToString());
        }

        result.Reverse();

        // With the defaults every part is kept. A minLevel of 2 drops the level-1 text.
        return result.Skip(minLevel - 1).Take(maxLevel - minLevel + 1).ToArray();
    }

    public static string JoinWithSeparators(IEnumerable<string> parts)
    {
        if (parts == null)
        {
            return string.Empty;
        }

        return string.Join(Separator.ToString(), parts);
    }

    /// <summary>
    /// Letters, digits, '-' and '_' are kept, each '.' becomes '_', and anything else is dropped.
    /// For example, after trimming, "a.b#c" becomes "a_bc".
    /// </summary>
    private static string RemoveInvalidIdChars(string str)
    {
        if (str == null)
        {
            return null;
        }

        // Don't remove separators, as this is checked
        str = StringExtensions.TrimNonAlphanumeric(str);
        var result = string.Empty;

        foreach (var c in str)
        {
            if (char.IsLetterOrDigit(c) || AllowedInId.Contains(c))
            {
                result += c;
            }
            else if (c == Separator)
            {
                result += SeparatorReplacement;
            }
        }

        return result;
    }

    public static bool operator ==(MediaId x, MediaId y) => x.Equals(y);

    public static bool operator !=(MediaId x, MediaId y) => !x.Equals(y);
}
