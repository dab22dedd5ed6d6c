/*
 * Turns copied text into tab-delimited lines by trimming outer line breaks and spaces, then
 * turning spaces into tabs on each non-empty line not starting with "[".
 */
using System;
using System.Text;


namespace OblaRo.Views.Designations
{
    /// <summary>
    /// Cleans up copied text.
    /// </summary>
    internal static class DesignationsWizardCopy
    {
        /// <summary>
        /// Remove extra spaces and add tab delimiters.
        /// </summary>
        public static string ToTabDelimited(string copiedText)
        {
            // Null becomes empty, which yields one empty line.
            copiedText = copiedText?.Trim('\r', '\n', ' ') ?? string.Empty;

            var lines = copiedText.Split(["\r\n", "\n"], StringSplitOptions.None);
            var sb    = new StringBuilder(copiedText.Length);

            foreach (var line in lines)
            {
                if (line.Length > 0 && !line.StartsWith("["))
                {
                    // Each space becomes its own tab, so "a  b" gives "a\t\tb".
                    sb.AppendLine(line.Replace(' ', '\t'));
                }
                else
                {
                    sb.AppendLine(line);
                }
            }

            // AppendLine also ends the last line with a line break.
            return sb.ToString();
        }
    }
}
