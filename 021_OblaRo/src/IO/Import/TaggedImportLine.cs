/*
 * Holds the identifiers that a tagged import line can carry: media, deposition, highlighter and
 * segment. ProcessTagField parses each identifier from a "tag=value" field, and Clear resets all
 * four. The Has* checks treat blank values as absent, and HasTaggedData reports whether any of the
 * four is set.
 */
using System;

using OblaRo.Models;

namespace OblaRo.IO.Import
{
    public class TaggedImportLine : TaggedTextLine
    {
        public TaggedImportLine()
        {
        }

        /// <summary>
        /// Resets the four identifiers to empty strings rather than null; the Has* properties treat
        /// both alike, so a cleared line reports no tagged data.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            MediaId = "";
            DepositionId = "";
            HighlighterId = "";
            SegmentId = "";
        }

        /// <summary>
        /// Returns true only when the field splits at its first '=' into a non-empty trimmed tag
        /// and value, and the tag matches a known alias case-insensitively (compared after
        /// ToUpper). For example, " Depo = ABC " sets DepositionId to "ABC" and returns true. "ID="
        /// (empty value), "=X" ('=' at index 0) and "COLOR=red" (unknown tag) leave every property
        /// untouched and return false.
        /// </summary>
        protected override bool ProcessTagField(string strTagField)
        {
            int pStart;

            string tag = "";
            string val = "";
            bool goodTag = false;

            try
            {
                if ((pStart = strTagField.IndexOf('=')) > 0)
                {
                    tag = strTagField[..pStart];
                    tag = tag.Trim();

                    if (pStart + 1 < strTagField.Length)
                    {
                        val = strTagField.Substring(pStart + 1);
                        val = val.Trim();
                    }
                }

                if (tag.Length > 0 && val.Length > 0)
                {
                    var upperTag = tag.ToUpper();

                    switch (upperTag)
                    {
                        case "ID":
                        case "MEDIAID":
                            MediaId = val;
                            goodTag = true;
                            break;
                        case "DEPO":
                        case "DEPOID":
                        case "DEPOSITION":
                        case "TRANSCRIPT":
                        case "DEPOSITIONID":
                        case "TRANSCRIPTID":
                            DepositionId = val;
                            goodTag = true;
                            break;
                        case "HL":
                        case "HILITER":
                        case "HIGHLIGHTER":
                        case "HIGHLIGHTERID":
                        case "HILITERID":
                            try
                            {
                                HighlighterId = val;
                                goodTag = true;
                            }
                            catch { }
                            break;
                        case "SEGMENT":
                            SegmentId = val;
                            goodTag = true;
                            break;
                    }
                }
            }
            catch { }

            return goodTag;
        }

        //============================================================================================
        // Public Properties

        public override bool HasTaggedData
        {
            // True when any one of the four identifiers holds a non-whitespace value.
            get { return HasMediaId || HasDepositionId || HasHighlighterId || HasSegmentId; }
        }

        public bool HasMediaId
        {
            get { return !string.IsNullOrWhiteSpace(MediaId); }
        }

        public bool HasDepositionId
        {
            get { return !string.IsNullOrWhiteSpace(DepositionId); }
        }

        public bool HasHighlighterId
        {
            get { return !string.IsNullOrWhiteSpace(HighlighterId); }
        }

        public bool HasSegmentId
        {
            get { return !string.IsNullOrWhiteSpace(SegmentId); }
        }

        public string? MediaId { get; set; }

        public string? SegmentId { get; set; }

        public string? DepositionId { get; set; }

        public string? HighlighterId { get; set; }
    }
}
