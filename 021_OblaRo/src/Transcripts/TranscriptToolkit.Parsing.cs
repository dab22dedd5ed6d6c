/*
 * Parses pieces of deposition transcripts and their names. It can split a line into a Q or A
 * prefix and its text, read seconds strings, parse many date and time layouts, split, join and
 * abbreviate person names, and find a media name not yet used in a repository. Apart from the
 * interface forwarder, every member is static and reads only the two fixed prefix arrays.
 * GetDeponentNameAndDate combines several of them: it passes each token of a transcript name
 * through TryParseTranscriptDate and then picks the name tokens by their length and position.
 */
using Humanizer;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Timers;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts
{
	/// <summary>
	/// Provides methods for managing/manipulating deposition transcripts.
	/// </summary>
	public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
	{
		/// <summary>
		/// Combined with each separator below and a trailing space, these give six three-character
		/// markers such as "Q. ", "A: " or "Q  ".
		/// </summary>
		private static readonly char[] Prefixes = { 'Q', 'A' };
		private static readonly char[] PrefixSeparators = { '.', ':', ' ' };

		/// <summary>
		/// Explicit interface member that forwards to the static method of the same name, so
		/// callers using the interface get identical results.
		/// </summary>
		void ITranscriptToolkit.GetDeponentNameAndDate(string transcriptName, DateTime? transcriptDate, out string firstName, out string lastName, out string nonDepoName, out DateTime date)
			=> GetDeponentNameAndDate(transcriptName, transcriptDate, out firstName, out lastName, out nonDepoName, out date);

		/// <summary>
		/// Returns false only for a null line; a line with no recognised marker still returns true,
		/// with an empty prefix and the left-trimmed line as text.
		/// </summary>
		public static bool TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix)
		{
			prefix = string.Empty;
			textWithoutPrefix = string.Empty;
			if (transcriptLine == null)
				return false;

			var trimmed = transcriptLine.TrimStart();
			// A marker is three characters long, so lines of two characters or fewer after
			// trimming skip the search.
			if (trimmed.Length > 2)
			{
				foreach (var p in Prefixes)
					foreach (var sep in PrefixSeparators)
					{
						var lookFor = new string([p, sep, ' ']);
						if (trimmed.StartsWith(lookFor))
						{
							prefix = p.ToString();
							// For "  Q. Did you sign?", the prefix is "Q" and the text is "Did you
							// sign?".
							textWithoutPrefix = trimmed[lookFor.Length..].TrimStart();
							return true;
						}
					}
			}

			textWithoutPrefix = trimmed;
			return true;
		}

		public static bool TryParseSeconds(string time, out TimeSpan t)
		{
			t = default;

			if (string.IsNullOrEmpty(time))
				return false;

			// The part before the dot is whole seconds and the part after is taken as a raw
			// millisecond count, so "12.250" gives 12 s 250 ms.
			var parts = time.Split('.') ?? [];
			if (parts.Length == 0)
				return false;

			var secondsPart = 0;
			var millisecondsPart = 0;
			if (!int.TryParse(parts[0], out secondsPart))
				return false;

			if (parts.Length > 1)
				if (!int.TryParse(parts[1], out millisecondsPart))
					millisecondsPart = 0;

			t = new TimeSpan(0, 0, 0, secondsPart, millisecondsPart);
			return true;
		}
		
		public static async Task<string> GetFirstAvailableName(string name, IRepositoryReadContext repo)
		{
			var searchName = name;
			var appendInteger = 1;
			// When BarcodeHelper finds a trailing integer, numbering resumes from it and the
			// search runs on the base text without it.
			if (BarcodeHelper.TryGetLastInteger(name, out string nameWithoutInteger, out long integer))
			{
				searchName = nameWithoutInteger.TrimEnd();
				appendInteger = (int)integer;
			}

			var opts = new FindMediaOptions { PartialMatches = [] };
			await repo.FindByName(searchName, opts);

			// Reads the exact and partial matches that FindByName placed in opts; both lists count
			// as taken names.
			var records = opts.ExactMatches.Concat(opts.PartialMatches);

			// Keep searching until we find a record that does not equal our current name
			while (records.Any(r => name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)))
			{
				++appendInteger;
				name = $"{searchName} {appendInteger}";
			}

			return name;
		}

		public static string GetLastFirstInitials(string name, string afterEach = null, bool isLastNameFirst = false)
		{
			var split = TranscriptToolkit.SplitToFirstLastName(name, isLastNameFirst);

			afterEach ??= string.Empty;
			// Only letters and digits count, so punctuation such as a leading "(" never becomes an
			// initial.
			var firstNameInitial = new string(split[0].Where(char.IsLetterOrDigit).ToArray());
			if (firstNameInitial.Length > 0)
				firstNameInitial = firstNameInitial[0..1] + afterEach;

			var lastNameInitials = new string(split[1].Where(char.IsLetterOrDigit).ToArray());
			if (lastNameInitials.Length > 0)
			{
				// With no first-name initial, two letters of the last name are used instead of
				// one, so "Smith" alone yields "SM".
				var initialIndex = Math.Min(firstNameInitial.Length == 0 ? 2 : 1, lastNameInitials.Length);
				lastNameInitials = lastNameInitials[..initialIndex] + afterEach;
			}

			// Last-name initials come first. For "John Smith" with afterEach "." the result is
			// "S.J.".
			return (lastNameInitials + firstNameInitial).ToUpper();
		}

		public static string GetFirstInitialLastName(string name, bool isLastNameFirst = false)
		{
			var split = TranscriptToolkit.SplitToFirstLastName(name, isLastNameFirst);

			var firstName = split[0].Trim([',', ' ']);
			if (firstName.Length > 0)
				firstName = firstName[..1];

			// For "John Smith" this returns "J Smith"; with an empty first name only the last name
			// is left after the trim.
			return (firstName + " " + split[1]).Trim(' ');
		}

		/// <summary>
		/// Returns a two-item array of first-name part and last name. Blank input gives two empty
		/// strings, and a single token goes to the last name.
		/// </summary>
		public static string[] SplitToFirstLastName(string name, bool isLastNameFirst = false)
		{
			if (string.IsNullOrWhiteSpace(name))
				return new[] { string.Empty, string.Empty };

			if (isLastNameFirst)
			{
				var nameSplit = name.Split(',');
				if (nameSplit.Length == 1)
					return new[] { string.Empty, nameSplit[0].Trim(' ', ',') };

				// Everything after the first comma is the given-name part, so "Smith, John A"
				// gives "John A" and "Smith".
				var restOfName = string.Join(",", nameSplit.Skip(1)).Trim(' ', ',');
				var lastName = nameSplit[0].Trim([',', ' ']);
				return new[] { restOfName, lastName };
			}
			else
			{
				var nameSplit = name.Split(' ');
				if (nameSplit.Length == 1)
					return new[] { string.Empty, nameSplit[0].Trim(' ', ',') };

				// All tokens before the last are rejoined with commas, so "Mary Ann Smith" gives
				// "Mary,Ann" and "Smith".
				var restOfName = string.Join(",", nameSplit.Take(nameSplit.Length - 1)).Trim(' ', ',');
				var lastName = nameSplit.Last().Trim([',', ' ']);
				return new[] { restOfName, lastName };
			}
		}

		public static string JoinName(string firstName, string lastName, bool lastBeforeFirst = false)
		{
			if (lastBeforeFirst)
				return $"{lastName?.Trim([',', ' '])}, {firstName?.Trim([',', ' '])}".Trim([',', ' ']);
			else
				return $"{firstName?.Trim([',', ' '])} {lastName?.Trim([',', ' '])}".Trim([',', ' ']);
		}

		public static bool TryParseTranscriptDate(string str, out DateTime date)
			=> TranscriptToolkit.TryParseTranscriptDate(str, out date, out _, out _);

		public static bool TryParseTranscriptDate(string str, out DateTime date, out bool hasTime, out bool hasDate)
		{
			date = DateTime.MinValue;
			hasTime = false;
			hasDate = false;

			if (str == null)
				return false;

			// Completes a bare meridiem letter so "3p" becomes "3pm" and can match "h tt" style
			// formats or the general parse.
			if (str.EndsWith('a') || str.EndsWith('p'))
				str += "m";
			else if (str.EndsWith('A') || str.EndsWith('P'))
				str += "M";

			string[] formats =
			{
				"yyyyMMdd",
				"yyyy-MM-dd",
				"yyyy/MM/dd",
				"yyyy.MM.dd",
				"yy-MM-dd",
				"yy/MM/dd",
				"yy.MM.dd",

				"yyyy-M-d",
				"yyyy/M/d",
				"yyyy.M.d",
				"yy-M-d",
				"yy/M/d",
				"yy.M.d",

				"MMddyyyy", // no delimiter
				"MM-dd-yyyy",
				"MM/dd/yyyy",
				"MM.dd.yyyy",
				"MM-dd-yy",
				"MM/dd/yy",
				"MM.dd.yy",

				"M-d-yyyy",
				"M/d/yyyy",
				"M.d.yyyy",
				"M-d-yy",
				"M/d/yy",
				"M.d.yy",

				"MM/yyyy htt",
				"MM/yyyy h tt",
				"MM/yy htt",
				"MM/yy h tt",

				"M/yyyy htt",
				"M/yyyy h tt",
				"M/yy htt",
				"M/yy h tt",

				// Letters for month
				"MMM yyyy htt",
				"MMM yyyy h tt",
				"MMM yy htt",
				"MMM yy h tt"
			};

			// Exact formats are tried first and the general invariant-culture parse is used only
			// if none match. In both cases a result in year 1 counts as failure.
			var success = DateTime.TryParseExact(str, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) && result.Year >= 2;
			if (success)
			{
				date = result;
			}
			else
			{
				if (success = DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) && result.Year >= 2)
					date = result;
			}

			if (success)
			{
				hasTime = date.HasTime();
				// A string judged time-only has no date even when the parser supplied one, and its
				// time is then moved onto 0001-01-01.
				hasDate = date.HasDate() && !IsTimeOnly(str);
				if (!hasDate)
					date = new DateTime(1, 1, 1, date.Hour, date.Minute, date.Second);

				return true;
			}

			date = DateTime.MinValue;
			return false;
		}

		private static bool IsTimeOnly(string dateTime)
		{
			dateTime = dateTime.ToLower();

			var hasColon = dateTime.Contains(':');

			// Short colon-free forms such as "3pm" or "12 pm" are rewritten to "3:00 pm" so that
			// the colon checks below apply to them.
			if (dateTime.Length >= 3 && dateTime.Length <= 5 && !hasColon && char.IsDigit(dateTime[0]))
			{
				if (dateTime.EndsWith("am") || dateTime.EndsWith("pm"))
				{
					var am_pm = dateTime[^2..];
					var dtNumber = dateTime[..^2].Trim([' ', '-', '_']);
					if (!int.TryParse(dtNumber, out var dtInt))
						return false;

					dateTime = dtNumber + ":00 " + am_pm;
				}
			}

			// Anything longer than nine characters, or still without a colon, is treated as
			// containing a date.
			if (dateTime.Length > 9 || !dateTime.Contains(':'))
				return false;

			var parts = dateTime.Split(' ');
			if (parts.Length == 1)
				return true;

			var colonCount = 0;
			foreach (var p in parts)
				if (p.Contains(':'))
					if (p.Any(c => char.IsDigit(c)))
						++colonCount;

			// "10:30 pm" splits into two parts, only one of which holds a colon and digits, so it
			// counts as time-only.
			return colonCount == 1;
		}

		public static void GetDeponentNameAndDate(string transcriptName, DateTime? transcriptDate, out string firstName, out string lastName, out string nonDepoName, out DateTime date)
		{
			firstName = string.Empty;
			lastName = string.Empty;
			nonDepoName = transcriptName;
			date = default(DateTime);
			var removeSeparatorChars = new[] { ' ', ')', '(', '[', ']', '-' };
			if (string.IsNullOrWhiteSpace(transcriptName))
				return;

			var splitChars = new[] { ',', ' ' };
			var parts = new List<string>();
			var dates = new List<DateTime?>();
			var dateString = (string)null;
			var guessOutWords = new[] { "Dep", "Tr", "of" };
			foreach (var part in transcriptName.Split(splitChars))
			{
				// When transcriptDate is given, only tokens whose parsed value equals it count as
				// dates. The last matching token is kept for removal from the name.
				if (TranscriptToolkit.TryParseTranscriptDate(part, out var dt) && (!transcriptDate.HasValue || transcriptDate == dt))
				{
					dates.Add(dt);
					dateString = part;
				}
				else if (part.Length > 0)
				{
					// Tokens with digits, and the filler words Dep, Tr and of (dots ignored), are
					// never name candidates.
					if (!part.Any(char.IsDigit) && !guessOutWords.Contains(part.Trim('.'), StringComparer.OrdinalIgnoreCase))
						parts.Add(part);
				}
			}

			// The first parsed date wins, then the supplied date, then default.
			date = dates.FirstOrDefault() ?? transcriptDate ?? default;
			if (dateString != null)
				nonDepoName = transcriptName.Replace(dateString, "").Trim(removeSeparatorChars);

			// The two longest candidates are taken, and the sort keeps ties in their original
			// order. For "John Smithson Dep 2020-01-05" these are "Smithson" and "John".
			var nameParts = parts.OrderByDescending(n => n.Trim('.').Length).Take(2).ToArray();
			var maybeFirst = nameParts.FirstOrDefault();
			var maybeLast = nameParts.Skip(1).FirstOrDefault();
			if (maybeFirst != null && maybeLast != null)
			{
				var firstIndex = transcriptName.IndexOf(maybeFirst);
				var lastIndex = transcriptName.IndexOf(maybeLast);
				if (firstIndex >= 0 && lastIndex >= 0 && firstIndex != lastIndex)
				{
					var commaIndex = transcriptName.IndexOf(',');
					var firstIsLast = firstIndex < lastIndex;
					var commaBetweenNames = commaIndex > firstIndex && commaIndex < lastIndex;
					// The longer token keeps the first-name role only if it appears earlier and no
					// comma lies between the two; "Smithson, John" and "John Smithson" both give
					// last name Smithson.
					if (firstIsLast && !commaBetweenNames)
					{
						// FIRST LAST
						firstName = maybeFirst.Trim(removeSeparatorChars);
						lastName = maybeLast.Trim(removeSeparatorChars);
					}
					else
					{
						// LAST, FIRST
						lastName = maybeFirst.Trim(removeSeparatorChars);
						firstName = maybeLast.Trim(removeSeparatorChars);
					}

					return;
				}
			}

			// Fallback when fewer than two candidates exist or their positions coincide: the first
			// candidate becomes the last name and the second the first name.
			lastName = parts.FirstOrDefault()?.Trim(removeSeparatorChars) ?? string.Empty;
			firstName = parts.Skip(1).FirstOrDefault()?.Trim(removeSeparatorChars) ?? string.Empty;
		}
	}
}
