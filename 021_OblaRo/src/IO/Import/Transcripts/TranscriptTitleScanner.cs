using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Humanizer;
using OblaRo.Transcripts;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Information scraped from the title page at the front of a transcript source.
    /// </summary>
    public class TranscriptTitleInfo
    {
        /// <summary>
        /// Gets or sets the deponent(s) first name.
        /// </summary>
        public string? DeponentFirstName { get; set; }

        /// <summary>
        /// Gets or sets the deponent(s) last name.
        /// </summary>
        public string? DeponentLastName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this transcript is a non-deposition transcript (e.g. a trial transcript).
        /// </summary>
        public bool IsNonDepoTranscript { get; set; }

        /// <summary>
        /// Gets or sets the date of the deposition.
        /// </summary>
        public DateTime? Date { get; set; }
    }

    /// <summary>
    /// Reads deponent and date information out of a transcript source's title page.
    /// </summary>
    public static class TranscriptTitleScanner
    {
        // For example: (Complete) Deposition of: First Last August 17, 2021 Pages 1-25
        private static readonly Regex DepoName = new Regex(@"((?i)deposition upon oral examination|deposition|examination|interview)\s+((?i)of:?)[.\s]*(?<first>[\p{L}\-]+)( (?<middle>[\p{L}\.\-]+))? (?!(?i:january|february|march|april|may|june|july|august|september|october|november|december)\b,?\s*\d)(?<last>[\p{L}\-\.]+),?.*\r");

        // For example: Deposition of 30(b)(6) 
        //              Corporate Representative 
        //              for Company, LTD (First Last)
        private static readonly Regex DepoName30b6_v1 = new Regex(@"(?i)(deposition|examination|interview)\s+of:?[.\s]*(30\(b\)\(6\))?\s+?corporate\s+representative\s+for\s+(?<company>[\p{L}0-9\.,/\s]+)\s*(\((?<first>[\p{L}\-]+)( (?<middle>[\p{L}\.\-]+))? (?<last>[\p{L}\-\.]+)\))?");

        // For example: 30(b)(6) Deposition of
        //              Company, Inc.
        //              By First Last (taken September 12, 2023)
        private static readonly Regex DepoName30b6_v2 = new Regex(@"(?i)30\(b\)\(6\)\s((?i)deposition|examination|interview)\s+((?i)of:?)[.\s]*(?<company>[\p{L}0-9\.,/ ]+)\r\s+((?i)by)\s+(?<first>[\p{L}\-]+)( (?<middle>[\p{L}\.\-]+))? (?<last>[\p{L}\-\.]+).*\r");

        // File names that start with the deposition date, for example:
        //   20211105 Dep. Tr. of First Last.txt
        //   20211105 Dep. Tr. of Last, First.txt
        private static readonly Regex DepoFilenameDateFirstLast = new Regex(@"(?<year>[0-9]{4})[\.-]{0,1}(?<month>[0-9]{2})[\.-]{0,1}(?<day>[0-9]{2}) Dep\. Tr\. of (?<first>[\p{L}\.\-]+)( (?<middle>[\p{L}\.\-]+))? (?<last>[\p{L}\-\.]+)\s*\.[\p{L}]{3,4}$");
        /// <summary>
        /// The comma after the last name keeps this "Last, First" form from overlapping the "First
        /// Last" form, which is tried first.
        /// </summary>
        private static readonly Regex DepoFilenameDateLastFirst = new Regex(@"(?<year>[0-9]{4})[\.-]{0,1}(?<month>[0-9]{2})[\.-]{0,1}(?<day>[0-9]{2}) Dep\. Tr\. of (?<last>[\p{L}\.\-]+), (?<first>[\p{L}\-\.]+)( (?<middle>[\p{L}\.\-]+))?\s*\.[\p{L}]{3,4}$");

        /// <summary>
        /// The day may come before or after the month, and the year must follow a comma and start
        /// with 19 or 20. Examples are "August 17, 2021" and "17th of August, 2021".
        /// </summary>
        internal static readonly Regex DepoDate = new Regex(@"((?<day1>\d\d?)( ?((?i)st|nd|rd|th)? ((?i)of )?))?(?<month>(?i)january|february|march|april|may|june|july|august|september|october|november|december)( (?<day2>\d\d?)( ?((?i)st|nd|rd|th))?)?(, (?<year>(19|20)\d\d))");

        /// <summary>
        /// A match whose first or last name is one of these words is rejected, so label words next
        /// to a name are not taken as the name.
        /// </summary>
        private static readonly string[] NameStopWords = ["date", "taken"];

        /// <summary>
        /// Scans the title page of a transcript document to extract and populate deponent and deposition date information.
        /// </summary>
        /// <param name="doc">The <see cref="TranscriptSourceDocument">source document</see> to scan.</param>
        /// <param name="path">The file system path of the transcript document, used for additional context in scanning.</param>
        /// <returns>A <see cref="TranscriptTitleInfo"/> instance containing details of the deponent and the date, if available.</returns>
        public static TranscriptTitleInfo Scan(TranscriptSourceDocument doc, string path)
        {
            var info = new TranscriptTitleInfo();

            string fileName = System.IO.Path.GetFileName(path);
            // Only this file-name parse feeds the trial check and the date. The file-name regexes
            // below contribute names only.
            TranscriptToolkit.GetDeponentNameAndDate(System.IO.Path.GetFileNameWithoutExtension(path), null, out string firstName, out string lastName, out _, out DateTime date);

            if (firstName.Equals("trial", StringComparison.OrdinalIgnoreCase) || lastName.Equals("trial", StringComparison.OrdinalIgnoreCase))
            {
                info.IsNonDepoTranscript = true;
            }

            bool nameFound = false;
            // A year of 1900 or earlier is treated as no date.
            bool dateFound = date.Year > 1900;

            string text = GetTitlePageText(doc);

            // Priority runs from file name, to 30(b)(6) title patterns, to the general title
            // pattern. The first accepted match wins.
            foreach (var fileRegex in new[] { DepoFilenameDateFirstLast, DepoFilenameDateLastFirst })
            {
                if (TryMatchName(fileRegex, fileName, ref firstName, ref lastName))
                {
                    nameFound = true;
                    break;
                }
            }

            if (!nameFound)
            {
                foreach (var regex in new[] { DepoName30b6_v1, DepoName30b6_v2 })
                {
                    if (TryMatchName(regex, text, ref firstName, ref lastName))
                    {
                        nameFound = true;
                        break;
                    }
                }
            }

            if (!nameFound && TryMatchName(DepoName, text, ref firstName, ref lastName))
            {
                nameFound = true;
            }

            if (!dateFound)
            {
                // The title page is only consulted for the date when the file name gave none, and
                // the first match in the title text is used.
                var match = DepoDate.Match(text);
                if (match.Success && int.TryParse(match.Groups["year"].Value, out int year))
                {
                    string monthName = match.Groups["month"].Value;
                    if (!string.IsNullOrWhiteSpace(monthName))
                    {
                        int day = 0;
                        // The day after the month is preferred over the day before it. "17TH OF
                        // AUGUST, 2021" falls back to day1, which is 17.
                        if (!int.TryParse(match.Groups["day2"].Value, out day) && !int.TryParse(match.Groups["day1"].Value, out day))
                        {
                            day = 0;
                        }

                        if (day >= 1 && day <= 31)
                        {
                            // DateTime.TryParse still rejects impossible dates such as February 30
                            // that pass the 1 to 31 check.
                            if (DateTime.TryParse($"{monthName} {day}, {year}", out DateTime parsedDate))
                            {
                                date = parsedDate;
                                dateFound = true;
                            }
                        }
                    }
                }
            }

            // Names are reported only when a pattern matched. Names from the file-name parse alone
            // are never returned.
            if (nameFound)
            {
                info.DeponentFirstName = firstName;
                info.DeponentLastName = lastName;
            }

            if (dateFound)
            {
                info.Date = date;
            }

            return info;
        }

        private static bool TryMatchName(Regex regex, string input, ref string firstName, ref string lastName)
        {
            var match = regex.Match(input);
            if (!match.Success)
            {
                return false;
            }

            // Lowercasing first lets Titleize recase all-caps text, so "SMITH" becomes "Smith".
            var first = match.Groups["first"].Value?.ToLower()?.Titleize();
            var last = match.Groups["last"].Value?.ToLower()?.Titleize();

            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(last))
            {
                return false;
            }

            if (NameStopWords.Any(w => first.Equals(w, StringComparison.OrdinalIgnoreCase) || last.Equals(w, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            firstName = first;
            lastName = last;

            return true;
        }

        private static string GetTitlePageText(TranscriptSourceDocument doc)
        {
            var text = new StringBuilder();

            // The text comes from the first 75 non-empty lines, with page breaks excluded. A
            // leading line number is stripped when text remains after it, so "5   DEPOSITION OF"
            // keeps "DEPOSITION OF".
            foreach (var line in doc.Lines.Where(l => !l.IsEmpty).Take(75))
            {
                var lineMatch = TranscriptPatterns.LinePrefix.Match(line.Text);
                string lineText = lineMatch.Success && lineMatch.Groups["text"].Value.Trim().Length > 0 ? lineMatch.Groups["text"].Value : line.Text;

                if (!string.IsNullOrWhiteSpace(lineText))
                {
                    // Text is upper-cased and every line ends in "\r\n", because DepoName and
                    // DepoName30b6_v2 need the \r to anchor a line end.
                    text.Append(lineText.Trim().ToUpper());
                    text.Append('\r');
                    text.Append('\n');
                }
            }

            return text.ToString();
        }
    }
}
