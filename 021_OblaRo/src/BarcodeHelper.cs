using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo {
	/// <summary>
	/// Handles tasks related to barcodes and ids.
	/// </summary>
	public static partial class BarcodeHelper {
		/* --- CONSTANTS --- */

		/// <summary>
		/// The value to use when replacing a barcode separator when a character needs to be replaced.
		/// </summary>
		public static readonly string BarcodeSeparatorReplacement = "_";

		/// <summary>
		/// The valid barcode separators.
		/// </summary>
		public static readonly char[] BarcodeSeparators = ['.'];

		/// <summary>
		/// The additional characters allowed in an id, when the id is being changed.
		/// </summary>
		public static readonly char[] AllowedInId = ['-', '_'];

		/* --- PUBLIC METHODS --- */

		/// <summary>
		/// Generates an uppercase id that sorts naturally as a string, by padding every number grouping with leading zeros.
		/// </summary>
		/// <param name="id">The id to generate a sortable id for.</param>
		public static string GenerateSortableId(string id) {
			// Digit runs, other characters and separators become separate groupings. Only whole
			// numbers get padded, and joining the groupings keeps the text in order.
			string[] groupings = GetAlphanumericGroupings(id).ToArray();
			// A long has at most 19 digits, so 20 digits gives every parsable number the same
			// width. For example "a12" becomes "A00000000000000000012" and sorts before
			// "A00000000000000000100".
			const int minDigits = 20;
			for(int i = 0; i < groupings.Length; i++) {
				string grouping = groupings[i];
				// Runs too large for a long fail to parse and are kept unpadded.
				if(!string.IsNullOrWhiteSpace(grouping) && char.IsDigit(grouping[0]) && long.TryParse(grouping, out long number)) {
					// A run longer than 20 characters keeps its own length, so none of its leading
					// zeros are cut.
					int digits = Math.Max(grouping.Length, minDigits);
					groupings[i] = number.ToString($"D{digits}");
				}
			}
			return Extensions.StringExtensions.Join(groupings, string.Empty, int.MaxValue).ToUpper();
		}

		/// <summary>
		/// Checks a list of barcodes against the given restrictions.
		/// </summary>
		/// <param name="barcodes">The barcodes to check.</param>
		/// <param name="maxLevel">The maximum media level marked by the barcodes.</param>
		/// <param name="minLevel">The minimum media level marked by the barcodes.</param>
		public static IReadOnlyArray<string> FindBarcodes(IReadOnlyArray<string> barcodes, int maxLevel, int minLevel = 1) {
			// shortcuts
			if((maxLevel == 4 && minLevel == 1) || barcodes == null || barcodes.Count == 0) return barcodes ?? ReadOnlyArray<string>.Empty;

			// filter barcodes and return
			return barcodes.Where(b => SplitBarcode(b).Length.IsBetween(minLevel, maxLevel)).ToReadOnly();
		}

		/// <summary>
		/// Given the type of a message part, returns its <see cref="BarcodePart"/> equivalent.
		/// </summary>
		/// <param name="part">The barcode part to return an equivalent for.</param>
		public static BarcodePart ToBarcodePart(char part) {
			// char.IsDigit accepts any Unicode decimal digit, not only 0-9.
			if(char.IsDigit(part)) return BarcodePart.Digit;
			if(BarcodeSeparators.Contains(part)) return BarcodePart.Separator;
			else return BarcodePart.Other;
		}

		/// <summary>
		/// Generates an id based on the one given that is considered unused in the case.<br />
		/// If the case is empty, then the id is returned as is.
		/// </summary>
		/// <param name="id">The id for which to retrieve the first available ID.<br />If null or whitespace, then "ID" is used.</param>
		/// <param name="repo">The repo with which to check the IDs.</param>
		/// <param name="useAppendedUnderscoreIfChanging">If an id change is required, first appends and underscore to the current ID and count from <c>0</c> to get the first available ID with that new string.</param>
		/// <param name="disallowedIds">An optional array of ids that are disallowed (aside from the ones already downloaded.</param>
		/// <returns>An id based on the one given that is considered unused in the case.</returns>
		public static async Task<string> GetFirstAvailableId(string id, IRepositoryReadContext repo, bool useAppendedUnderscoreIfChanging = false, IReadOnlyList<string> disallowedIds = null) {
			// handle defaults
			if(string.IsNullOrWhiteSpace(id)) id = "ID";
			disallowedIds ??= [];
			// With the underscore option, only barcodes sharing the id's prefix are fetched.
			// Otherwise every root media id is loaded.
			if(useAppendedUnderscoreIfChanging) {
				// A purely numeric id would be taken whole as its last integer, leaving an empty
				// prefix that matches every barcode. So the full id is used as the prefix instead.
				if(int.TryParse(id, out int _)) {
					// create query filter /w record filter
					var filter = new RecordFilterList(
						new MediaTypeInFilter(MediaRecord.AllMediaTypes),
						new L1BarcodeBeginsWithFilter(id)
					);

					// query the database and convert to readonly
					IReadOnlyArray<string> barcodes = (await repo.Select<IL1Media>(new RecordRange(filter))).
						SelectToReadOnlyWhereNotNull(static m => m.Id);

					// combine with disallowed and continue
					disallowedIds = ReadOnlyArray.ToReadOnly(disallowedIds.Concat(barcodes));
				} else {
					// query prefixed values
					IReadOnlyArray<string> barcodes = await GetIdsWithMatchingPrefix(id, repo);

					// combine with disallowed and continue
					disallowedIds = ReadOnlyArray.ToReadOnly(disallowedIds.Concat(barcodes));
				}
			} else {
				// create query filter /w record filter
				var filter = new RecordFilterList(
					new MediaTypeInFilter(MediaRecord.AllMediaTypes)
				);

				// query the database
				IReadOnlyArray<string> barcodes = ReadOnlyArray.ToReadOnly((await repo.SelectRootMediaIdsByPrimaryKey()).Values);

				// combine with disallowed and continue
				disallowedIds = ReadOnlyArray.ToReadOnly(disallowedIds.Concat(barcodes));
			}

			// return the first unused ID
			return GetFirstAvailableId(id, disallowedIds, useAppendedUnderscoreIfChanging);
		}

		/// <summary>
		/// Generates an id based on the one given that is considered unused in the case.
		/// </summary>
		/// <param name="id">The id for which to retrieve the first available ID.<br />If null or whitespace, then "ID" is used.</param>
		/// <param name="disallowedIds">An optional list of ids that are disallowed.</param>
		/// <param name="useAppendedUnderscoreIfChanging">If an id change is required, first appends and underscore to the current ID and count from <c>0</c> to get the first available ID with that new string.</param>
		/// <exception cref="ArgumentException">Thrown when the id is not a valid level 1 media id.</exception>
		/// <returns>An id based on the one given that is considered unused in the case.</returns>
		public static string GetFirstAvailableId(string id, IReadOnlyList<string> disallowedIds = null, bool useAppendedUnderscoreIfChanging = false) {
			// handle defaults
			if(string.IsNullOrWhiteSpace(id)) id = "ID";
			disallowedIds ??= [];
			if(!MediaId.TryParse(id, out MediaId mediaId)) throw new ArgumentException("Invalid ID.");
			if(mediaId.Level != 1) throw new ArgumentException("Must be L1Media ID.");

			// split the original id into its 'part without a number' and 'last integer'
			// ex: "MyMedia1_001" = "MyMedia1_", 1
			// ex: "Bob" = "Bob", 1
			// ex: "Bob_" = "Bob_", 1
			string originalId = id;
			// The return value is ignored. With no trailing number the id stays whole and number
			// is 1, so the first candidate for a taken "Bob" is "Bob2".
			TryGetLastInteger(originalId, out id, out long number);

			// if the ID doesn't already exist, then return the ID as is
			if(!disallowedIds.Any(b => BarcodeComparer.Default.Equals(b, originalId))) return originalId;

			// if we're appending underscores, count from the "_" suffix instead
			if(useAppendedUnderscoreIfChanging && !id.EndsWith('_')) {
				// The full original id is kept, so a taken "Bob5" yields "Bob5_1". An id like
				// "Bob_3" already has a prefix ending in "_" and continues as "Bob_4".
				id = originalId + "_";
				number = 0;
			}

			// increment the number until an id is found that has not yet been used
			string test;
			// Incrementing before the first test makes the candidate always exceed the parsed
			// number, and leading zeros are lost: a taken "A_007" gives "A_8". Each round rescans
			// the whole disallowed list.
			do {
				number++;
				test = id + number;
			} while(disallowedIds.Any(b => BarcodeComparer.Default.Equals(b, test)));
			return test;
		}

		/// <summary>
		/// Gets a list of all barcodes from the database that begin with the given string.
		/// </summary>
		/// <param name="id">The value to filter by.</param>
		/// <param name="repo">The repository to use.</param>
		public static async Task<IReadOnlyArray<string>> GetIdsWithMatchingPrefix(string id, IRepositoryReadContext repo) {
			// split on the last integer if it exists
			TryGetLastInteger(id, out string withoutLastInteger, out long _);

			// create query filter /w record filter
			var filter = new RecordFilterList(
				new MediaTypeInFilter(MediaRecord.AllMediaTypes),
				new L1BarcodeBeginsWithFilter(withoutLastInteger)
			);

			// query the database and convert to readonly
			IReadOnlyArray<string> barcodes = (await repo.Select<IL1Media>(new RecordRange(filter))).
				SelectToReadOnlyWhereNotNull(static m => m.Id);

			// return the barcodes
			return barcodes;
		}

		/// <summary>
		/// Checks if the given value is a valid ID.
		/// </summary>
		/// <param name="id">The string to check.</param>
		public static bool IsValidId(string id) {
			// Empty or whitespace ids are never valid.
			if(string.IsNullOrWhiteSpace(id)) return false;
			// Valid only if cleaning changes nothing but letter case. Separators are replaced with
			// "_" here, so "A.1" is rejected while "A-1" and "A_1" pass.
			return string.Equals(RemoveInvalid(id.TrimNonAlphanumeric(), false), id, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Checks if the given ID is valid and if it's already in use.
		/// </summary>
		/// <param name="id">The id to check.</param>
		/// <param name="repo">The repo with which to check the IDs.</param>
		public static async Task<MediaIdValidationResult> ValidateNewId(string? id, IRepositoryReadContext repo) {
			if(id == null || !IsValidId(id)) return MediaIdValidationResult.Invalid;

			// query the database
			string barcode = CleanBarcode(id, false, true);
			var filter = new RecordFilterList(
				new MediaTypeInFilter(MediaRecord.AllMediaTypes),
				new L1BarcodeFilter(barcode)
			);
			IReadOnlyCollection<IL1Media> list = await repo.Select<IL1Media>(new RecordRange(filter));
			// Any matching level 1 media counts as in use.
			return list.Count > 0 ? MediaIdValidationResult.InUse : MediaIdValidationResult.Valid;
		}

		/// <summary>
		/// Checks if the given value is a valid barcode.
		/// </summary>
		/// <param name="barcode">The string to check.</param>
		/// <param name="minLevel">The minimum media level acceptable for the barcode.</param>
		/// <param name="maxLevel">The maximum media level acceptable for the barcode.</param>
		public static bool IsValidBarcode(string barcode, int minLevel = 1, int maxLevel = 4) {
			if(string.IsNullOrWhiteSpace(barcode)) return false;
			// With separators preserved, "-" and "_" survive only before the first separator. So
			// "A-B.1" passes but "A.1-2" fails.
			if(!string.Equals(RemoveInvalid(barcode.TrimNonAlphanumeric(), true), barcode, StringComparison.OrdinalIgnoreCase)) return false;
			// A non-blank barcode always splits into 1 to 4 levels.
			var level = SplitBarcode(barcode).Length;
			return level >= minLevel && level <= maxLevel;
		}

		/// <summary>
		/// Removes characters that are not valid within barcodes and trims white space.
		/// </summary>
		/// <param name="barcode">The barcode to clean.</param>
		/// <param name="preserveBarcodeSeparators">When <c><see langword="true"/></c>, barcode separators are preserved in the string.<br />When <c><see langword="false"/></c>, barcode separators are replaced with <see cref="BarcodeSeparatorReplacement"/>.</param>
		/// <param name="preserveCapitalization">If <c><see langword="true"/></c>, then the returned ID or barcode string will preserve its original capitalization.</param>
		public static string CleanBarcode(string barcode, bool preserveBarcodeSeparators, bool preserveCapitalization) {
			// Null passes through as null.
			if(barcode == null) return null;
			// "a.007" becomes "A.7", or "A_7" when separators are not preserved.
			barcode = barcode.TrimNonAlphanumeric();
			if(!preserveCapitalization) barcode = barcode?.ToUpper();
			barcode = RemoveInvalid(barcode, preserveBarcodeSeparators);
			// Runs made only of zeros, such as "A.000", are kept as they are.
			barcode = RemoveLeadingZeros(barcode);
			return barcode;
		}

		/// <summary>
		/// Compares the given string grouping from an alphanumeric barcode / id, taking into account number and string length.
		/// </summary>
		/// <param name="x">The first string to compare.</param>
		/// <param name="y">The second string to compare.</param>
		public static int CompareAlphanumericGrouping(string x, string y) {
			// Numbers compare by value only when both groupings start with a digit and fit in a
			// long. So "9" sorts before "10" and "009" equals "9". Otherwise the comparison is
			// ordinal and case-insensitive.
			if(!string.IsNullOrEmpty(x) && !string.IsNullOrEmpty(y) && char.IsDigit(x[0]) && char.IsDigit(y[0]) && long.TryParse(x, out long xInt) && long.TryParse(y, out long yInt)) {
				return Comparer<long>.Default.Compare(xInt, yInt);
			} else {
				return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// Some string barcode groupings use leading zeros to store a different value then their final value
		/// For example: 001 and 0001 both end up as '1' value, but not store the same text
		/// The nature of the comparison requires both strings to have the same amount of characters
		/// This function will collect and move over the ignorable characters based on their group
		/// </summary>
		/// <param name="x">The first string to compare.</param>
		/// <param name="y">The second string to compare.</param>
		public static void NormalizeLeadingZeros(ref string x, ref string y) {
			// Pairs digit runs by order of appearance, not by position, and pads the shorter run
			// of each pair with zeros. Both strings are replaced through ref: "A1B22" and "A001B2"
			// become "A001B22" and "A001B02".
			int xi, yi;
			xi = yi = 0;
			// Stops once either string is exhausted.
			while(xi < x.Length && yi < y.Length) {
				while(xi < x.Length && !char.IsDigit(x[xi])) xi++;
				while(yi < y.Length && !char.IsDigit(y[yi])) yi++;
				int xs, ys;
				xs = ys = 0;
				while(xi + xs < x.Length && char.IsDigit(x[xi + xs])) xs++;
				while(yi + ys < y.Length && char.IsDigit(y[yi + ys])) ys++;
				int xl, yl;
				xl = ys - xs;
				yl = xs - ys;
				if(xl > 0) {
					// 0.ToString("D2") gives "00", so exactly xl zeros are inserted.
					x = x.Insert(xi, 0.ToString("D" + xl));
					// Skip the inserted zeros so xs still measures the original run.
					xi += xl;
				}
				if(yl > 0) {
					y = y.Insert(yi, 0.ToString("D" + yl));
					yi += yl;
				}
				xi += xs;
				yi += ys;
			}
		}

		/// <summary>
		/// Splits a barcode string into its surrounding character sections, and barcode character sections.
		/// </summary>
		/// <example>
		/// The following are examples of non digit substitutions.<br />
		///  - "1.2..3.4a5" returns [1, ., 2, ., ., 3, ., 4, a, 5]<br />
		///  - "$2%3#4*5" returns [$2%3#4*5]
		/// </example>
		/// <param name="barcode">The barcode to split.</param>
		public static IReadOnlyList<string> GetAlphanumericGroupings(string barcode) {
			// null
			if(barcode == null) return [];
			// no barcode
			if(string.IsNullOrWhiteSpace(barcode)) return [barcode];

			// return
			var values = new List<string>();
			// Digits and other characters never share a grouping, e.g. "AB12.3c" gives ["AB",
			// "12", ".", "3", "c"].
			string current = string.Empty;
			bool digits = false, notdigits = false;
			foreach(char part in barcode) {
				switch(ToBarcodePart(part)) {
					case BarcodePart.Digit:
						if(notdigits && current.Length > 0) {
							values.Add(current);
							current = string.Empty;
						}
						notdigits = false;
						digits = true;
						current += part;
						break;
					case BarcodePart.Separator:
						if(current.Length > 0) {
							values.Add(current);
							current = string.Empty;
						}
						// Every separator is its own grouping, even when repeated. Joining the
						// groupings with no delimiter therefore restores the input.
						values.Add(part.ToString());
						digits = false;
						notdigits = false;
						break;
					case BarcodePart.Other:
						if(digits && current.Length > 0) {
							values.Add(current);
							current = string.Empty;
						}
						digits = false;
						notdigits = true;
						current += part;
						break;
				}
			}
			// Flushes the final run, which has no following character to end it.
			if(current.Length > 0) values.Add(current);
			return values;
		}

		/// <summary>
		/// Removes the appended integer at the end of any string, and returns the integer.<br />
		/// If the value provided ends in a number, then all surrounding zeros are removed before continuing.
		/// </summary>
		/// <param name="input">The value to manipulate.</param>
		/// <param name="withoutLastInteger">When <c><see langword="true"/></c>, the value of <paramref name="input"/> /w the last integer removed.</param>
		/// <param name="lastInteger">When <c><see langword="true"/></c>, the last integer that was removed from the input, or <c>1</c> if none was found.</param>
		public static bool TryGetLastInteger(string input, out string withoutLastInteger, out long lastInteger) {
			// Throws on null input. "Bob_001" gives "Bob_" and 1; "42" gives "" and 42; "Bob" and
			// "" give the input itself, 1 and false.
			char[] chars = input.ToCharArray();
			for(int i = input.Length - 1; i >= 0; i--) {
				if(char.IsDigit(chars[i])) {
					if(i == 0) {
						withoutLastInteger = string.Empty;
						// long.Parse throws OverflowException when the digit run is beyond long
						// range.
						lastInteger = long.Parse(input);
						return true;
					}
				} else {
					// A last character that is not a digit means there is no trailing integer.
					if(i == input.Length - 1) break;
					withoutLastInteger = input[..(i + 1)];
					lastInteger = long.Parse(input[(i + 1)..]);
					return true;
				}
			}
			withoutLastInteger = input;
			lastInteger = 1L;
			return false;
		}

		/// <summary>
		/// Splits a barcode into its levels, where up to the last three numeric parts are levels of their own
		/// and everything before them forms the first level.
		/// For example ABC.1.25.234 would return [ABC,1,25,234].
		/// </summary>
		/// <param name="barcode">The barcode to split.</param>
		/// <param name="maxLevel">The maximum level to include in the return.</param>
		/// <param name="minLevel">The level at which to start returning splits.</param>
		public static string[] SplitBarcode(string barcode, int maxLevel = 4, int minLevel = 1) {
			// Blank input yields no levels, which callers read as level 0.
			if(string.IsNullOrWhiteSpace(barcode)) return [];
			string[] split = barcode.Split(BarcodeSeparators);
			var list = new List<string>();
			bool found = false;
			// Walks back from the end, taking at most three numeric segments as levels; the first
			// segment is never tested. "X.1.2.3.4" gives ["X.1", "2", "3", "4"], and "A.B.1" gives
			// ["A.B", "1"].
			for(int i = split.Length - 1; i >= 1; i--) {
				const int maxPathLevels = 3; // how many levels can a barcode have that aren't path-related
				bool notANumber = !int.TryParse(split[i], out int number), tooManyPaths = list.Count == maxPathLevels;
				if(notANumber || tooManyPaths) {
					found = true;
					list.Add(JoinBarcode(split.Take(i + 1), int.MaxValue));
					break;
				} else {
					// Numeric levels are reparsed, so "A.007" splits into ["A", "7"].
					list.Add(number.ToString());
				}
			}
			// When every later segment was numeric, the first segment is level 1 as it stands,
			// even if numeric: "1.2" gives ["1", "2"].
			if(!found) list.Add(split[0]);
			list.Reverse();
			// minLevel 2 with maxLevel 3 keeps the second and third levels. A maxLevel below
			// minLevel gives an empty array.
			return list.Skip(minLevel - 1).Take(maxLevel - minLevel + 1).ToArray();
		}

		/// <summary>
		/// Joins the parts of a barcode back into its full form.
		/// </summary>
		/// <param name="parts">The barcode parts to join.</param>
		/// <param name="maxLevel">The maximum level to return.</param>
		public static string JoinBarcode(IEnumerable<string> parts, int maxLevel = 4) {
			if(parts == null) return string.Empty;
			// Always joins with the first separator and keeps at most maxLevel parts.
			return string.Join(BarcodeSeparators[0], parts.Take(maxLevel));
		}

		/// <summary>
		/// Reduces barcode to the specified levels, dropping the levels outside of them.<br />
		/// For example reducing "ABC.1.25.234" to maxLevel 2 would return "ABC.1"
		/// </summary>
		/// <param name="barcode">The barcode to reduce.</param>
		/// <param name="maxLevel">The last level to keep.</param>
		/// <param name="minLevel">The first level to keep.</param>
		public static string ReduceBarcode(string barcode, int maxLevel, int minLevel = 1) {
			// Numeric levels come back without leading zeros: "ABC.01.25" at maxLevel 2 gives
			// "ABC.1".
			return JoinBarcode(SplitBarcode(barcode, maxLevel, minLevel));
		}



		/* --- PRIVATE METHODS --- */

		/// <summary>
		/// Removes leading zeros from any numbers inside of the given string.
		/// </summary>
		/// <param name="str">The string to clean.</param>
		private static string RemoveLeadingZeros(string? str) {
			// handle no data provided
			if(str == null) return null;

			// removes leading zeros from numbers present inside the test string
			while(true) {
				// Each pass strips one number's zeros. The remaining digits start with 1-9 and
				// cannot match again, which ends the loop. "A007.0012" becomes "A7.12".
				Match m = NumberWithLeadingZero().Match(str);
				if(!m.Success) break;
				Group nbr = m.Groups["nbr"];
				string nbr_clean = nbr.Value.TrimStart('0');
				string start = str[..nbr.Index];
				string end = str[(nbr.Index + nbr.Length)..];
				str = start + nbr_clean + end;
			}
			return str;
		}

		/// <summary>
		/// When provided an alphanumeric string, this function will remove invalid characters that are not permitted to display in the IDs.
		/// </summary>
		/// <param name="str">The string to remove invalid characters from.</param>
		/// <param name="preserveBarcodeSeparators">When <c><see langword="true"/></c>, barcode separators are preserved in the string.<br />
		/// When <c><see langword="false"/></c>, barcode separators are replaced with <see cref="BarcodeSeparatorReplacement"/>.</param>
		private static string RemoveInvalid(string str, bool preserveBarcodeSeparators) {
			// fetch constants
			var periodChars = BarcodeSeparators;
			string periodCharReplacer = BarcodeSeparatorReplacement;
			var allowedChars = AllowedInId;
			string idString = string.Empty;
			// Counts kept separators starting at 1, so "-" and "_" are allowed only before the
			// first kept separator.
			int periods = 1;
			if(str == null) return null;

			// iterate
			foreach(char c in str) {
				// Letters and digits of any script are kept. Anything else that is not a separator
				// is dropped silently.
				if(
					// validate!
					(char.IsLetterOrDigit(c) || (periods == 1 && allowedChars.Contains(c)))
					// actions
				) idString += c;
				else if(periodChars.Contains(c)) {
					// Replaced separators do not advance the count, so "-" and "_" stay allowed in
					// every segment.
					if(!preserveBarcodeSeparators) {
						idString += periodCharReplacer;
						continue;
					}
					idString += c;
					periods++;
				}
			}
			return idString;
		}

		/// <summary>
		/// Matches a zero-led number after the start or a non-digit, if it holds a nonzero digit.
		/// All-zero runs and zeros inside a number such as "105" are left alone.
		/// </summary>
		[GeneratedRegex(@"(^|\D)+(?<nbr>0+[1-9]+[0-9]*)")]
		private static partial Regex NumberWithLeadingZero();
	}
}
