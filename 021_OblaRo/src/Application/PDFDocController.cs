using System.Text.RegularExpressions;
using OblaRo.Web.Contracts;

namespace OblaRo.Application
{
    /// <summary>
    /// Provides helper methods for generating text representations of an assembled PDF document.
    /// </summary>
    public partial class PDFDocController
    {
        /// <summary>
        /// Generates a text representation of an assembled PDF report, taking annotations into account.
        /// </summary>
        /// <param name="assembledDoc">The assembled PDF document object.</param>
        /// <param name="containsAnnotationChanges">indicates whether the supplied report contains annotation changes.</param>
        /// <returns>A string of the generated text.</returns>
        public static string? GetAssembledPDFDocText(PDFDoc? assembledDoc, bool containsAnnotationChanges = false)
        {
            var pdforPDFDocText = "";
            if (assembledDoc != null)
            {
                var debugLogChanges = assembledDoc.PdfDocSettings.DebugMode;
                foreach (var pageItem in assembledDoc.Pages)
                {
                    var pageText = "";
                    using (new PerformanceMeter("GetProseReportPrintedText"))
                    {
                        pageText = GetProseReportPrintedText(pageItem.Lines);
                    }
                    if (assembledDoc.PdfDocSettings.StrikeRedactionOn)
                    {
                        using (new PerformanceMeter("GetRedactedPrintedTextBuilder"))
                        {
                            GetRedactedPrintedTextBuilder(pageItem, assembledDoc, containsAnnotationChanges, debugLogChanges, ref pageText);
                        }
                    }
                    pageText = GetTagsRemovedString(pageText, assembledDoc);
                    pdforPDFDocText += pageText;
                }
            }

            return pdforPDFDocText;
        }

        /// <summary>
        /// Removes formatting and other automation tags from the supplied block of text.
        /// </summary>
        /// <param name="printedDocText">The printed document text to be processed.</param>
        /// <param name="assembledDoc">The assembled document object.</param>
        /// <returns>The supplied text block with formatting and other automation tags removed.</returns>
        public static string GetTagsRemovedString(string? printedDocText, PDFDoc assembledDoc)
        {
            printedDocText = printedDocText?.Replace("&lt;", "<");
            printedDocText = printedDocText?.Replace("&gt;", ">");
            printedDocText = Regex.Replace(printedDocText ?? "", "<(/?)(R|S|U|I)>", "");

            printedDocText = RemoveSelfStampTags(printedDocText, assembledDoc.StampingSelfDefinedVariableValues);

            printedDocText = RemoveShorthandFontModifiers(printedDocText);

            printedDocText = RemoveRedactionStampCodes(printedDocText);

            if (assembledDoc.PdfDocSettings.StrikeRedactionOn)
            {
                printedDocText = BreakLessThanSymbols(printedDocText);
                if (printedDocText.Contains("(“"))
                    printedDocText = printedDocText.Replace("(“", "<“");

                if (printedDocText.Contains("”)"))
                    printedDocText = printedDocText.Replace("”)", "”>");

                if (printedDocText.Contains("("))
                    printedDocText = printedDocText.Replace("(", "<");

                if (printedDocText.Contains(")"))
                    printedDocText = printedDocText.Replace(")", ">");

                if (printedDocText.Contains("“"))
                    printedDocText = printedDocText.Replace("“", "<");

                if (printedDocText.Contains("”"))
                    printedDocText = printedDocText.Replace("”", ">");
            }

            return printedDocText;
        }

        /// <summary>
        /// Returns whether a given tag matches an ignored tag.
        /// </summary>
        /// <param name="tagDetected">A tag to test.</param>
        /// <returns>Whether the supplied string contains an ignored tag</returns>
        public static bool ContainsIgnoredTag(string? tagDetected)
        {
            var returnBool = false;

            foreach (var ignoredTag in Constants.ObsoleteTagsForIgnoring)
            {
                returnBool = tagDetected.Contains(ignoredTag, StringComparison.InvariantCultureIgnoreCase);

                if (returnBool)
                    break;
            }

            return returnBool;
        }

        /// <summary>
        /// Returns whether a given tag is a "common" tag
        /// </summary>
        /// <param name="tagDetected">A tag to test.</param>
        /// <returns>Whether the supplied tag is one of the common tags.</returns>
        public static bool IsCommonTag(string? tagDetected)
        {
            var returnBool = false;

            foreach (var commonTag in Constants.CommonFormattingTags)
            {
                returnBool = tagDetected.Contains(commonTag, StringComparison.InvariantCultureIgnoreCase);

                if (returnBool)
                    break;
            }

            return returnBool;
        }
    }
}
