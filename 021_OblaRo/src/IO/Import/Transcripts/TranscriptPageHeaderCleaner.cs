using System.Globalization;

namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// Clears the text of numbered lines that hold nothing but their own page's number, such as a
/// page heading printed on the first numbered line ("1   12" or "1   Page 12").
/// </summary>
public static class TranscriptPageHeaderCleaner
{
    public static void Clean(TranscriptParseResult result)
    {
        int cleared = 0;
        foreach (var line in result.Lines)
        {
            if (line.Prefix.Length > 0 || line.Text.Length == 0)
                continue;

            var match = TranscriptPatterns.LabeledPageNumber.Match(line.Text);
            if (!match.Success)
                match = TranscriptPatterns.BareNumber.Match(line.Text);
            if (!match.Success)
                continue;

            string number = match.Groups["page"].Success ? match.Groups["page"].Value : match.Groups["n"].Value;
            if (int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int page) && page == line.Page)
            {
                line.Text = string.Empty;
                cleared++;
            }
        }

        if (cleared > 0)
            result.Diagnostics.Add($"{cleared} page heading(s) cleared.");
    }
}
