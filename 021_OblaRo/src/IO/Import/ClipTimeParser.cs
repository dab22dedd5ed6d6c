/*
 * Turns one line of text into a clip time range by trying four regular expressions in a fixed
 * order and stopping at the first that matches. A line whose only number is followed by text
 * becomes a range from zero to that many seconds. Two colon times such as hh:mm:ss or mm:ss become
 * a begin and an end, then looser forms with optional colons, then a pair of plain decimal
 * seconds. The result says whether the line gave a clip, should be skipped, or is an error.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaRo.IO.Import;

public static class ClipTimeParser
{
		 /// <summary>
		 /// Blank or whitespace-only text is ignored before any pattern runs. Every other path that
		 /// is not a clip sets range to TimeRange.Empty, so callers read range only when the result
		 /// is Clip.
		 /// </summary>
		 public static ClipLineResult Parse( string text , out TimeRange range )
		{
			// Skipping lines with no content.
			// First group number for seconds

			if ( string.IsNullOrWhiteSpace(text) )
			{
				range = TimeRange.Empty;
				return ClipLineResult.Ignored;
			}

			// Matches when the line holds at most one run of digits followed by at least one
			// non-digit, as in "clip 15s", which yields 0 to 15 seconds; "10-20" does not match
			// because nothing after the separator may be a digit.
			var programmingRegexSecs = new Regex(@"^\D*(?<number>\d*)\D+\D*$");
			
			var matchSecs = programmingRegexSecs.Match((text ?? string.Empty));
			if ( matchSecs.Success && matchSecs.Groups.ContainsKey("number") )
			{
				// A line without digits, such as "abc", still matches with an empty group and is
				// ignored rather than reported as an error.
				if (string.IsNullOrWhiteSpace(matchSecs.Groups["number"].Value))
				{
					range = TimeRange.Empty;
					return ClipLineResult.Ignored;
				}

				//time in seconds, duration is ignored
				range = new TimeRange(TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(double.Parse(matchSecs.Groups["number"].Value)));
				return ClipLineResult.Clip;
			}

			// Both times need a colon, so "00:01:05.5 - 00:02:10" gives begin "00:01:05.5" and end
			// "00:02:10"; a line with only one colon time falls through to the next pattern.
			var programmingRegexShortest = new Regex(@"^\D*(?<begin>\d+[:]{1}\d+[.]?[:]?\d+[.]?\d*)\D+(?<end>\d+[:]{1}\d+[.]?[:]?\d+[.]?[.]?\d*).*$");
			var match = programmingRegexShortest.Match(text ?? string.Empty);
			if ( match.Success  )
			{
				string begin = match.Groups["begin"].Value;
				string end = match.Groups["end"].Value;

				// The number of colon parts picks the units: three are hours, minutes, seconds;
				// two are minutes, seconds; one is seconds. Fractions stay in the last part, and
				// the invariant culture makes "." the decimal mark.
				string[] beginSplit = begin.Split(':');
				string[] endSplit = end.Split(':');

				double beginTime = 0;
				double endTime = 0;

				/// intrpret begin
				if (beginSplit.Length == 3)
				{
					double sec = double.Parse(beginSplit[2], CultureInfo.InvariantCulture);
					double min = double.Parse(beginSplit[1], CultureInfo.InvariantCulture);
					double hours = double.Parse(beginSplit[0], CultureInfo.InvariantCulture);
					// Minutes and seconds up to and including 60 are accepted and hours have no
					// upper bound; only negative values or values above 60 are errors.
					if (hours < 0 || min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}

					// For "00:01:05.5" this is 0 + 60 + 5.5 = 65.5 seconds; with the end
					// "00:02:10" giving 130, the clip spans 65.5 to 130 seconds.
					beginTime = hours * 60 * 60 + (min * 60) + sec;
				}
				else if (beginSplit.Length == 2)
				{
					double sec = double.Parse(beginSplit[1], CultureInfo.InvariantCulture);
					double min = double.Parse(beginSplit[0], CultureInfo.InvariantCulture);
					if(min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					beginTime = (min * 60) + sec;
				}
				else if (beginSplit.Length == 1)
				{
					double sec = double.Parse(beginSplit[0], CultureInfo.InvariantCulture);
					if(sec < 0)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					
					beginTime = sec;
				}


				/// interprer end
				if (endSplit.Length == 3)
				{
					double sec = double.Parse(endSplit[2], CultureInfo.InvariantCulture);
					double min = double.Parse(endSplit[1], CultureInfo.InvariantCulture);
					double hours = double.Parse(endSplit[0], CultureInfo.InvariantCulture);
					if (hours < 0 || min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}

					endTime = hours * 60 * 60 + (min * 60) + sec;
				}
				else if (endSplit.Length == 2)
				{
					double sec = double.Parse(endSplit[1], CultureInfo.InvariantCulture);
					double min = double.Parse(endSplit[0], CultureInfo.InvariantCulture);
					if (min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					endTime = (min * 60) + sec;
				}
				else if (endSplit.Length == 1)
				{
					double sec = double.Parse(endSplit[0], CultureInfo.InvariantCulture);
					if(sec < 0)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					
					endTime = sec;
				}



				// Equal or reversed times are an error in the colon forms, so a clip from here
				// always has a positive length.
				if (beginTime >= endTime)
				{
					range = TimeRange.Empty;
					return ClipLineResult.Error;
				}

				range = new TimeRange(TimeSpan.FromSeconds(beginTime), TimeSpan.FromSeconds(endTime));
				return ClipLineResult.Clip;	
			}

			// Colons are optional here and the end needs at least two digits, so "5 - 10" matches
			// with begin "5" and end "10", giving 5 to 10 seconds.
			var programmingRegexSecondsShortest = new Regex(@"^\D*(?<begin>\d+[:]?\d?[.]?[:]?\d?[.]?\d*)\D+(?<end>\d+[:]?\d+[.]?[:]?\d?[.]?[.]?\d*).*$");
			match = programmingRegexSecondsShortest.Match(text ?? string.Empty);
			if ( match.Success  )
			{
				// For "12:30" the pattern reads begin "12", separator ":" and end "30"; the whole
				// match is 2 + 2 + 1 characters with exactly one colon, so the line is an error
				// rather than a 12 to 30 second clip.
				if (match.Value.Split(':').Length == 2 &&
					(match.Value.Length == match.Groups["begin"].Value.Length + match.Groups["end"].Value.Length + 1))
				{
					range = TimeRange.Empty;
					return ClipLineResult.Error;
				}
				
				string begin = match.Groups["begin"].Value;
				string end = match.Groups["end"].Value;

				string[] beginSplit = begin.Split(':');
				string[] endSplit = end.Split(':');

				double beginTime = 0;
				double endTime = 0;

				/// intrpret begin
				if (beginSplit.Length == 3)
				{
					double sec = double.Parse(beginSplit[2], CultureInfo.InvariantCulture);
					double min = double.Parse(beginSplit[1], CultureInfo.InvariantCulture);
					double hours = double.Parse(beginSplit[0], CultureInfo.InvariantCulture);
					if (hours < 0 || min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}

					beginTime = hours * 60 * 60 + (min * 60) + sec;
				}
				else if (beginSplit.Length == 2)
				{
					double sec = double.Parse(beginSplit[1], CultureInfo.InvariantCulture);
					double min = double.Parse(beginSplit[0], CultureInfo.InvariantCulture);
					if(min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					beginTime = (min * 60) + sec;
				}
				else if (beginSplit.Length == 1)
				{
					double sec = double.Parse(beginSplit[0], CultureInfo.InvariantCulture);
					if(sec < 0)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					
					beginTime = sec;
				}


				/// interprer end
				if (endSplit.Length == 3)
				{
					double sec = double.Parse(endSplit[2], CultureInfo.InvariantCulture);
					double min = double.Parse(endSplit[1], CultureInfo.InvariantCulture);
					double hours = double.Parse(endSplit[0], CultureInfo.InvariantCulture);
					if (hours < 0 || min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}

					endTime = hours * 60 * 60 + (min * 60) + sec;
				}
				else if (endSplit.Length == 2)
				{
					double sec = double.Parse(endSplit[1], CultureInfo.InvariantCulture);
					double min = double.Parse(endSplit[0], CultureInfo.InvariantCulture);
					if (min < 0 || min > 60 || sec < 0 || sec > 60)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					endTime = (min * 60) + sec;
				}
				else if (endSplit.Length == 1)
				{
					double sec = double.Parse(endSplit[0], CultureInfo.InvariantCulture);
					if(sec < 0)
					{
						range = TimeRange.Empty;
						return ClipLineResult.Error;
					}
					
					endTime = sec;
				}



				if (beginTime >= endTime)
				{
					range = TimeRange.Empty;
					return ClipLineResult.Error;
				}

				range = new TimeRange(TimeSpan.FromSeconds(beginTime), TimeSpan.FromSeconds(endTime));
				return ClipLineResult.Clip;	
			}
			

			// time in seconds
			var programmingRegex2 = new Regex(@"^\D*(?<begin>\d+[.]?\d+)\D+(?<end>\d+[.]?\d+)\D*$");
			// "1.5 to 2.5" reaches this pattern because the previous one needs a second digit
			// straight after the end's first digit.
			var match2 = programmingRegex2.Match(text ?? string.Empty);
			if ( match2.Success )
			{
				// they are in seconds
				double b = double.Parse(match2.Groups["begin"].Value, CultureInfo.InvariantCulture);
				double e = double.Parse(match2.Groups["end"].Value, CultureInfo.InvariantCulture);

				// Unlike the colon forms, equal values pass here, so "1.5 to 1.5" gives a
				// zero-length range.
				if(b > e)
				{
					range = TimeRange.Empty;
					return ClipLineResult.Error;
				}

				range = new TimeRange(TimeSpan.FromSeconds(b), TimeSpan.FromSeconds(e));

				return ClipLineResult.Clip;
			}

			// Text no pattern accepts, such as a bare "15" with nothing after it, is an error.
			range = TimeRange.Empty;

			return ClipLineResult.Error;
		}
}
