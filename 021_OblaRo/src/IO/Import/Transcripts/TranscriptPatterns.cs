using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Shared transcript line and timecode patterns.
    /// </summary>
    public static class TranscriptPatterns
    {
        /// <summary>
        /// Optional transcript page, a 1-2 digit transcript line number, and optional transcript text.
        /// </summary>
        public static readonly Regex LinePrefix =
            new Regex(@"^\W*(0*(?<page>\d+):)?0*(?<line>\d+)((?<padding>\s+)((?<prefix>Q|A)(\.|\s)\s+)?(?<text>.*))?$");

        /// <summary>Transcript page reference such as "Page 1" or "Pg. 2".</summary>
        public static readonly Regex LabeledPageNumber = new Regex(@"^\s*(?i:page|pg|p)[\s.:#-]*0*(?<page>\d+)\s*$");

        /// <summary>A whole line containing nothing but a number.</summary>
        public static readonly Regex BareNumber = new Regex(@"^\s*0*(?<n>\d+)\s*$");

        /// <summary>A clock timecode such as "01:00:05:00" or "1:02:33.15".</summary>
        public static readonly Regex Timecode = new Regex(@"(?<timecode>\d{1,2}:\d{2}:\d{2}([.,:]\d{1,3})?)");

        /// <summary>Any timestamp, including closed-caption-style "mm:ss.mmm".</summary>
        public static readonly Regex SyncTimecode = new Regex(@"(?<timecode>\d{1,2}:\d{2}:\d{2}([.,:]\d{1,3})?|\d{1,2}:\d{2}[.,]\d{1,3})");

        /// <summary>A leading min:sec time followed by more characters.</summary>
        public static readonly Regex ShortLeadingTimecode = new Regex(@"^\s*(?<timecode>\d{1,2}:\d{2})\s+(?=\d)");

        /// <summary>Three or more spaces after a transcript punctuation mark.</summary>
        public static readonly Regex TooManySpacesAfterPunctuation = new Regex(@"(?<punc>[\.:?!])(?<spaces> ){3,}");

        /// <summary>An "A.M." / "P.M." marker after a transcript time stamp.</summary>
        public static readonly Regex AmPmMarker = new Regex(@"^\s*(?i:a\.?m\.?|p\.?m\.?)");
    }
}
